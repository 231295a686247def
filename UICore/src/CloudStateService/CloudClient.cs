namespace CloudStateService;

using System.Threading.Tasks;
using System.ServiceModel;
using System.Xml.Serialization;


[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
public class ExceptionBody
{
    
    private string messageField;
    
    private string innerMessageField;
    
    private string stackTraceField;
    
    private string sourceField;
    
    [System.Xml.Serialization.XmlElementAttribute(Order=0)]
    public string Message
    {
        get
        {
            return this.messageField;
        }
        set
        {
            this.messageField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=1)]
    public string InnerMessage
    {
        get
        {
            return this.innerMessageField;
        }
        set
        {
            this.innerMessageField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=2)]
    public string StackTrace
    {
        get
        {
            return this.stackTraceField;
        }
        set
        {
            this.stackTraceField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=3)]
    public string Source
    {
        get
        {
            return this.sourceField;
        }
        set
        {
            this.sourceField = value;
        }
    }

    public ExceptionBody()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
public class projectBodyWithRevitInfo
{
    
    private int sessionIDField;
    
    private int appProjectIDField;
    
    private string projectTitleField;
    
    private string projectFileNameField;
    
    private int projectTimerField;
    
    private controlItem[] controlsField;
    
    private luminaireItem[] luminairesField;
    
    private int atomicIDField;
    
    private string locationField;
    
    private string preparedForField;
    
    private string revitIdField;
    
    private string revitVersionField;
    
    private long fileSizeField;
    
    private int roomCountField;
    
    private double roomAreaField;
    
    [System.Xml.Serialization.XmlElementAttribute(Order=0)]
    public int SessionID
    {
        get
        {
            return this.sessionIDField;
        }
        set
        {
            this.sessionIDField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=1)]
    public int AppProjectID
    {
        get
        {
            return this.appProjectIDField;
        }
        set
        {
            this.appProjectIDField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=2)]
    public string ProjectTitle
    {
        get
        {
            return this.projectTitleField;
        }
        set
        {
            this.projectTitleField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=3)]
    public string ProjectFileName
    {
        get
        {
            return this.projectFileNameField;
        }
        set
        {
            this.projectFileNameField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=4)]
    public int ProjectTimer
    {
        get
        {
            return this.projectTimerField;
        }
        set
        {
            this.projectTimerField = value;
        }
    }

    [System.Xml.Serialization.XmlArrayAttribute(Order=5)]
    public controlItem[] Controls
    {
        get
        {
            return this.controlsField;
        }
        set
        {
            this.controlsField = value;
        }
    }

    [System.Xml.Serialization.XmlArrayAttribute(Order=6)]
    public luminaireItem[] Luminaires
    {
        get
        {
            return this.luminairesField;
        }
        set
        {
            this.luminairesField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=7)]
    public int AtomicID
    {
        get
        {
            return this.atomicIDField;
        }
        set
        {
            this.atomicIDField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=8)]
    public string Location
    {
        get
        {
            return this.locationField;
        }
        set
        {
            this.locationField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=9)]
    public string PreparedFor
    {
        get
        {
            return this.preparedForField;
        }
        set
        {
            this.preparedForField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=10)]
    public string RevitId
    {
        get
        {
            return this.revitIdField;
        }
        set
        {
            this.revitIdField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=11)]
    public string RevitVersion
    {
        get
        {
            return this.revitVersionField;
        }
        set
        {
            this.revitVersionField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=12)]
    public long FileSize
    {
        get
        {
            return this.fileSizeField;
        }
        set
        {
            this.fileSizeField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=13)]
    public int RoomCount
    {
        get
        {
            return this.roomCountField;
        }
        set
        {
            this.roomCountField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute(Order=14)]
    public double RoomArea
    {
        get
        {
            return this.roomAreaField;
        }
        set
        {
            this.roomAreaField = value;
        }
    }

    public projectBodyWithRevitInfo()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.ServiceModel.MessageContractAttribute(WrapperName="UploadUserPhotometricFile", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
internal class UploadUserPhotometricFileRequest
{
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public int userID;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
    public byte[] fileBlob;
    
    public UploadUserPhotometricFileRequest()
    {
    }
    
    public UploadUserPhotometricFileRequest(int userID, byte[] fileBlob)
    {
        this.userID = userID;
        this.fileBlob = fileBlob;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.ServiceModel.MessageContractAttribute(WrapperName="UploadUserPhotometricFileResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UploadUserPhotometricFileResponse
{
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public int UploadUserPhotometricFileResult;
    
    public UploadUserPhotometricFileResponse()
    {
    }
    
    public UploadUserPhotometricFileResponse(int UploadUserPhotometricFileResult)
    {
        this.UploadUserPhotometricFileResult = UploadUserPhotometricFileResult;
    }
}

internal sealed class CloudClient : ICloudClient
{
	readonly ServiceSoapClient client;

	public CloudClient(ServiceSoapClient.EndpointConfiguration endpointConfiguration) : this(new ServiceSoapClient(endpointConfiguration))
	{
	}

	internal CloudClient(ServiceSoapClient client)
	{
		this.client = client;
	}

	public System.Threading.Tasks.Task<sessionResponse> StartApplicationSessionAsync(sessionBody session, string appKey)
	{
		return client.StartApplicationSessionAsync(session, appKey);
	}

	public System.Threading.Tasks.Task EndApplicationSessionAsync(int sessionID, string appKey)
	{
		return client.EndApplicationSessionAsync(sessionID, appKey);
	}

	public System.Threading.Tasks.Task<errorResponse> SendApplicationErrorAsync(errorBody error, string appKey)
	{
		return client.SendApplicationErrorAsync(error, appKey);
	}

	public System.Threading.Tasks.Task<int> SendApplicationLogAsync(logBody log, string appKey)
	{
		return client.SendApplicationLogAsync(log, appKey);
	}

	public System.Threading.Tasks.Task<UploadUserPhotometricFileResponse> UploadUserPhotometricFileAsync(int userID, byte[] fileBlob)
	{
		return client.UploadUserPhotometricFileAsync(userID, fileBlob);
	}

	public System.Threading.Tasks.Task<int> NewProjectAsync(projectBody project, string appKey)
	{
		return client.NewProjectAsync(project, appKey);
	}

	public System.Threading.Tasks.Task<int> UpdateProjectAsync(projectBody project, string appKey)
	{
		return client.UpdateProjectAsync(project, appKey);
	}

	public System.Threading.Tasks.Task<int> NewProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey)
	{
		return client.NewProjectWithRevitInfoAsync(project, appKey);
	}

	public System.Threading.Tasks.Task<int> UpdateProjectWithRevitInfoAsync(projectBodyWithRevitInfo project, string appKey)
	{
		return client.UpdateProjectWithRevitInfoAsync(project, appKey);
	}

	public System.Threading.Tasks.Task<projectSessionResponse> UpdateProjectSessionAsync(projectSessionBody projectSession, string appKey)
	{
		return client.UpdateProjectSessionAsync(projectSession, appKey);
	}

	public System.Threading.Tasks.Task<string> GetEncContentAsync(string cmd, string param)
	{
		return client.GetEncContentAsync(cmd, param);
	}

	public System.Threading.Tasks.Task<string> usuploadAsync(string fileName, string content, int LicDetID, string fileDate)
	{
		return client.usuploadAsync(fileName, content, LicDetID, fileDate);
	}

	public System.Threading.Tasks.Task<string> historyAsync(string content)
	{
		return client.historyAsync(content);
	}
	public Task OpenAsync()
	{
		if (client.State != System.ServiceModel.CommunicationState.Created)
		{ return Task.CompletedTask; }
		return client.OpenAsync();
	}
}

#pragma warning restore 1591
