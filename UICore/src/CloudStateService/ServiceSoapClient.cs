/*
 * SOAP message types and a WCF client for the cloud-state service. XmlSerializer turns the body
 * classes into the XML of each request and reply. ServiceSoap declares the service operations, and
 * ServiceSoapClient implements it by forwarding every call to its channel. The same class also
 * implements ICloudClient, which callers such as SessionLogger use. A client reads ServiceAddress
 * once, when it is constructed, to pick both its binding and its endpoint, so changing the address
 * later affects only clients built afterwards.
 */
namespace CloudStateService;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml.Serialization;

// The cloud-state web service's SOAP contract and client (svcutil's shape: XmlSerializer, tempuri
// namespace). The service itself cannot be had; stubs/CloudStateServer stands in for it on this
// machine, and ServiceSoapClient.ServiceAddress points the client at it.

[XmlType(Namespace = "http://tempuri.org/")]
public class sessionBody
{
    /// <summary>
    /// The Order values fix the sequence of elements that XmlSerializer writes and expects, so
    /// renumbering or reordering properties changes the XML the service receives.
    /// </summary>
    [XmlElement(Order = 0)] public int UserID { get; set; }
    [XmlElement(Order = 1)] public string AppVersion { get; set; }
    [XmlElement(Order = 2)] public string MachineName { get; set; }
    [XmlElement(Order = 3)] public string DeviceInfo { get; set; }
    /// <summary>
    /// SessionLogger fills this from DateTime.Now, so it carries the machine's local time.
    /// </summary>
    [XmlElement(Order = 4)] public System.DateTime StartDate { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class sessionResponse
{
    /// <summary>
    /// SessionLogger keeps this id for the end call. It sends no end call while the id is zero or
    /// below.
    /// </summary>
    [XmlElement(Order = 0)] public int SessionID { get; set; }
    [XmlElement(Order = 1)] public string Message { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class errorBody
{
    [XmlElement(Order = 0)] public int SessionID { get; set; }
    [XmlElement(Order = 1)] public string Message { get; set; }
    [XmlElement(Order = 2)] public string Source { get; set; }
    [XmlElement(Order = 3)] public string Parameters { get; set; }
    [XmlElement(Order = 4)] public ExceptionBody ex { get; set; }
    [XmlElement(Order = 5)] public int Handled { get; set; }
}

/// <summary>
/// The members share numeric values 0, 1 and 2 with UICore.CloudState.ErrorSeverity. The third is
/// named hi here and high there, so converting between the two enums by name fails for that member,
/// while a numeric cast lines them up.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/")]
public enum Severities
{
    low,
    meduim,
    hi
}

[XmlType(Namespace = "http://tempuri.org/")]
public class errorResponse
{
    [XmlElement(Order = 0)] public int ID { get; set; }
    [XmlElement(Order = 1)] public string ErrorCode { get; set; }
    [XmlElement(Order = 2)] public string Title { get; set; }
    [XmlElement(Order = 3)] public string Message { get; set; }
    /// <summary>
    /// XmlSerializer reads the enum from its member name as text. A reply naming a value outside
    /// low, meduim and hi fails to deserialize.
    /// </summary>
    [XmlElement(Order = 4)] public Severities Severity { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class logBody
{
    [XmlElement(Order = 0)] public int SessionID { get; set; }
    [XmlElement(Order = 1)] public string LogEntry { get; set; }
    [XmlElement(Order = 2)] public string Feature { get; set; }
    [XmlElement(Order = 3)] public string Parameters { get; set; }
    [XmlElement(Order = 4)] public System.DateTime LogDate { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class controlItem
{
    [XmlElement(Order = 0)] public string Name { get; set; }
    [XmlElement(Order = 1)] public int Quantity { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class luminaireItem
{
    [XmlElement(Order = 0)] public string Catalog { get; set; }
    [XmlElement(Order = 1)] public string Manufac { get; set; }
    [XmlElement(Order = 2)] public int Quantity { get; set; }
    [XmlElement(Order = 3)] public int QuantityPer { get; set; }
    [XmlElement(Order = 4)] public bool HasPole { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class projectBody
{
    [XmlElement(Order = 0)] public int SessionID { get; set; }
    [XmlElement(Order = 1)] public int AppProjectID { get; set; }
    [XmlElement(Order = 2)] public string ProjectTitle { get; set; }
    [XmlElement(Order = 3)] public string ProjectFileName { get; set; }
    [XmlElement(Order = 4)] public int ProjectTimer { get; set; }
    /// <summary>
    /// XmlArray writes the items inside one wrapper element named after the property. A null array
    /// leaves the element out of the message.
    /// </summary>
    [XmlArray(Order = 5)] public controlItem[] Controls { get; set; }
    [XmlArray(Order = 6)] public luminaireItem[] Luminaires { get; set; }
    [XmlElement(Order = 7)] public int AtomicID { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class projectSessionBody
{
    [XmlElement(Order = 0)] public int SessionID { get; set; }
    [XmlElement(Order = 1)] public int AtomicID { get; set; }
    [XmlElement(Order = 2)] public int ProjectTimer { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class projectSessionResponse
{
    [XmlElement(Order = 0)] public int ProjectSessionID { get; set; }
}

/// <summary>
/// The contract Namespace matches the XmlType namespace of the body classes. Each Action is sent as
/// the SOAPAction of its request, and ReplyAction "*" accepts a reply with any action.
/// </summary>
[ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "CloudStateService.ServiceSoap")]
internal interface ServiceSoap
{
    [OperationContract(Action = "http://tempuri.org/StartApplicationSession", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<sessionResponse> StartApplicationSessionAsync(sessionBody session, string appKey);

    [OperationContract(Action = "http://tempuri.org/EndApplicationSession", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task EndApplicationSessionAsync(int sessionID, string appKey);

    [OperationContract(Action = "http://tempuri.org/SendApplicationError", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<errorResponse> SendApplicationErrorAsync(errorBody error, string appKey);

    [OperationContract(Action = "http://tempuri.org/SendApplicationLog", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<int> SendApplicationLogAsync(logBody log, string appKey);

    /// <summary>
    /// Unlike its neighbours, this operation takes a single request object and sends no appKey.
    /// </summary>
    [OperationContract(Action = "http://tempuri.org/UploadUserPhotometricFile", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<UploadUserPhotometricFileResponse> UploadUserPhotometricFileAsync(UploadUserPhotometricFileRequest request);

    [OperationContract(Action = "http://tempuri.org/NewProject", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<int> NewProjectAsync(projectBody project, string appKey);

    [OperationContract(Action = "http://tempuri.org/UpdateProject", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<int> UpdateProjectAsync(projectBody project, string appKey);

    [OperationContract(Action = "http://tempuri.org/NewProjectWithRevitInfo", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<int> NewProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey);

    [OperationContract(Action = "http://tempuri.org/UpdateProjectWithRevitInfo", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<int> UpdateProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey);

    [OperationContract(Action = "http://tempuri.org/UpdateProjectSession", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<projectSessionResponse> UpdateProjectSessionAsync(projectSessionBody projectSession, string appKey);

    /// <summary>
    /// This operation and the two after it send only plain strings (and one int), with no appKey.
    /// </summary>
    [OperationContract(Action = "http://tempuri.org/GetEncContent", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<string> GetEncContentAsync(string cmd, string param);

    [OperationContract(Action = "http://tempuri.org/usupload", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<string> usuploadAsync(string fileName, string content, int LicDetID, string fileDate);

    [OperationContract(Action = "http://tempuri.org/history", ReplyAction = "*")]
    [XmlSerializerFormat(SupportFaults = true)]
    Task<string> historyAsync(string content);
}

/// <summary>The calls CloudClient makes on the service.</summary>
public interface ICloudClient
{
    Task<sessionResponse> StartApplicationSessionAsync(sessionBody session, string appKey);
    Task EndApplicationSessionAsync(int sessionID, string appKey);
    Task<errorResponse> SendApplicationErrorAsync(errorBody error, string appKey);
    Task<int> SendApplicationLogAsync(logBody log, string appKey);
    /// <summary>
    /// Callers pass the user id and the raw bytes. ServiceSoapClient wraps them into the request
    /// object that the contract operation takes.
    /// </summary>
    Task<UploadUserPhotometricFileResponse> UploadUserPhotometricFileAsync(int userID, byte[] fileBlob);
    Task<int> NewProjectAsync(projectBody project, string appKey);
    Task<int> UpdateProjectAsync(projectBody project, string appKey);
    Task<int> NewProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey);
    Task<int> UpdateProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey);
    Task<projectSessionResponse> UpdateProjectSessionAsync(projectSessionBody projectSession, string appKey);
    Task<string> GetEncContentAsync(string cmd, string param);
    Task<string> usuploadAsync(string fileName, string content, int LicDetID, string fileDate);
    Task<string> historyAsync(string content);
    /// <summary>
    /// ClientBase opens its channel on the first call anyway; awaiting this moves the connection
    /// cost, and any open failure, ahead of the first request.
    /// </summary>
    Task OpenAsync();
}

internal partial class ServiceSoapClient : ClientBase<ServiceSoap>, ServiceSoap
{
    /// <summary>
    /// There is one configuration only, and its name is copied into Endpoint.Name by the
    /// constructor.
    /// </summary>
    public enum EndpointConfiguration
    {
        ServiceSoap
    }

    /// <summary>
    /// Where the service is reached: the CLOUDSTATE_SERVICE_URL environment variable when set, else
    /// the stand-in server on this machine.
    /// </summary>
    public static string ServiceAddress { get; set; } =
        System.Environment.GetEnvironmentVariable("CLOUDSTATE_SERVICE_URL") ?? "http://127.0.0.1:5087/Service.asmx";

    /// <summary>
    /// Both the binding and the address come from ServiceAddress at this moment. The enum value
    /// only sets the endpoint name.
    /// </summary>
    public ServiceSoapClient(EndpointConfiguration endpointConfiguration)
        : base(GetBindingForEndpoint(endpointConfiguration), GetEndpointAddress(endpointConfiguration))
    {
        Endpoint.Name = endpointConfiguration.ToString();
    }

    private static Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration)
    {
        // An address that is not absolute, such as a bare host name set in the environment
        // variable, makes this constructor throw UriFormatException, so no client is built.
        var uri = new System.Uri(ServiceAddress);
        // Uri.Scheme comes back lower-case, so an address written as HTTPS still selects transport
        // security. Any other scheme sends messages without transport security. The size limits
        // and reader quotas are raised to their maximum, so large replies are not rejected for
        // size.
        var result = new BasicHttpBinding(uri.Scheme == "https" ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
        {
            MaxBufferSize = int.MaxValue,
            MaxReceivedMessageSize = int.MaxValue,
            ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
            AllowCookies = true
        };
        return result;
    }

    /// <summary>
    /// The argument is not used; every configuration resolves to ServiceAddress.
    /// </summary>
    private static EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) => new(ServiceAddress);

    /// <summary>
    /// Each forwarder hands the call to Channel. Faults and communication errors surface on the
    /// returned task.
    /// </summary>
    public Task<sessionResponse> StartApplicationSessionAsync(sessionBody session, string appKey) => Channel.StartApplicationSessionAsync(session, appKey);
    public Task EndApplicationSessionAsync(int sessionID, string appKey) => Channel.EndApplicationSessionAsync(sessionID, appKey);
    public Task<errorResponse> SendApplicationErrorAsync(errorBody error, string appKey) => Channel.SendApplicationErrorAsync(error, appKey);
    public Task<int> SendApplicationLogAsync(logBody log, string appKey) => Channel.SendApplicationLogAsync(log, appKey);
    /// <summary>
    /// This explicit implementation satisfies ServiceSoap's request-based signature without
    /// clashing with the public ICloudClient overload below, which reaches it through the cast.
    /// </summary>
    Task<UploadUserPhotometricFileResponse> ServiceSoap.UploadUserPhotometricFileAsync(UploadUserPhotometricFileRequest request) => Channel.UploadUserPhotometricFileAsync(request);
    /// <summary>
    /// For example, a call with user 7 and a byte array becomes one
    /// UploadUserPhotometricFileRequest built from those two values and sent through the channel.
    /// </summary>
    public Task<UploadUserPhotometricFileResponse> UploadUserPhotometricFileAsync(int userID, byte[] fileBlob)
        => ((ServiceSoap)this).UploadUserPhotometricFileAsync(new UploadUserPhotometricFileRequest(userID, fileBlob));
    public Task<int> NewProjectAsync(projectBody project, string appKey) => Channel.NewProjectAsync(project, appKey);
    public Task<int> UpdateProjectAsync(projectBody project, string appKey) => Channel.UpdateProjectAsync(project, appKey);
    public Task<int> NewProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey) => Channel.NewProjectWithRevitInfoAsync(project, appKey);
    public Task<int> UpdateProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey) => Channel.UpdateProjectWithRevitInfoAsync(project, appKey);
    public Task<projectSessionResponse> UpdateProjectSessionAsync(projectSessionBody projectSession, string appKey) => Channel.UpdateProjectSessionAsync(projectSession, appKey);
    public Task<string> GetEncContentAsync(string cmd, string param) => Channel.GetEncContentAsync(cmd, param);
    public Task<string> usuploadAsync(string fileName, string content, int LicDetID, string fileDate) => Channel.usuploadAsync(fileName, content, LicDetID, fileDate);
    public Task<string> historyAsync(string content) => Channel.historyAsync(content);

    /// <summary>
    /// Task.Factory.FromAsync wraps the Begin/End open pair of ICommunicationObject into one Task.
    /// The cast is needed to reach the interface's BeginOpen and EndOpen.
    /// </summary>
    public virtual Task OpenAsync() => Task.Factory.FromAsync(((ICommunicationObject)this).BeginOpen(null, null), ((ICommunicationObject)this).EndOpen);
}
