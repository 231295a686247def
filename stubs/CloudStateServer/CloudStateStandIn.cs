// Stand-in for the cloud-state web service the designer reports to (017's CloudStateService
// client, SOAP 1.1, namespace http://tempuri.org/). It answers on this machine only and keeps what
// it is sent: application sessions, errors, logs, uploaded photometric files and project
// schedules. Calls it does not serve (content and licence-file transfer) get a SOAP fault.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CloudStateServer;

/// <summary>One call as received: the operation and the fields of its body, flattened by path.</summary>
public sealed record ServiceCall(string Operation, IReadOnlyDictionary<string, string> Fields, DateTime Received)
{
    public string this[string path] => Fields.TryGetValue(path, out var v) ? v : null;
}

public sealed class CloudStateStandIn : IDisposable
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Tempuri = "http://tempuri.org/";

    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;
    private int nextId;

    public ConcurrentQueue<ServiceCall> Sessions { get; } = new();
    public ConcurrentQueue<ServiceCall> EndedSessions { get; } = new();
    public ConcurrentQueue<ServiceCall> Errors { get; } = new();
    public ConcurrentQueue<ServiceCall> Logs { get; } = new();
    public ConcurrentQueue<ServiceCall> Projects { get; } = new();
    public ConcurrentQueue<ServiceCall> Uploads { get; } = new();

    /// <summary>Listens on http://127.0.0.1:{port}/ (the client's address is .../Service.asmx).</summary>
    public CloudStateStandIn(int port)
    {
        Address = $"http://127.0.0.1:{port}/Service.asmx";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        loop = Task.Run(Serve);
    }

    public string Address { get; }

    private async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        string reply;
        int status = 200;
        try
        {
            XDocument request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = XDocument.Parse(reader.ReadToEnd());
            var operation = request.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault()
                ?? throw new InvalidOperationException("The request has no SOAP body.");
            reply = Envelope(Answer(operation));
        }
        catch (Exception ex)
        {
            status = 500;
            reply = Envelope(new XElement(Soap + "Fault",
                new XElement("faultcode", "soap:Server"),
                new XElement("faultstring", ex.Message)));
        }

        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>Records the call and builds its response element.</summary>
    private XElement Answer(XElement operation)
    {
        var name = operation.Name.LocalName;
        var call = new ServiceCall(name, Flatten(operation), DateTime.Now);
        switch (name)
        {
            case "StartApplicationSession":
                var sessionId = Interlocked.Increment(ref nextId);
                Sessions.Enqueue(call with { Fields = With(call.Fields, "SessionID", sessionId) });
                return Response(name, new XElement(Tempuri + "SessionID", sessionId), new XElement(Tempuri + "Message", "Session started"));
            case "EndApplicationSession":
                EndedSessions.Enqueue(call);
                return new XElement(Tempuri + (name + "Response"));
            case "SendApplicationError":
                var errorId = Interlocked.Increment(ref nextId);
                Errors.Enqueue(call);
                return Response(name,
                    new XElement(Tempuri + "ID", errorId),
                    new XElement(Tempuri + "ErrorCode", $"E{errorId}"),
                    new XElement(Tempuri + "Title", "Error recorded"),
                    new XElement(Tempuri + "Message", call["error/Message"] ?? string.Empty),
                    new XElement(Tempuri + "Severity", "low"));
            case "SendApplicationLog":
                Logs.Enqueue(call);
                return Result(name, Interlocked.Increment(ref nextId));
            case "UploadUserPhotometricFile":
                Uploads.Enqueue(call);
                return Result(name, Interlocked.Increment(ref nextId));
            case "NewProject":
            case "NewProjectWithRevitInfo":
                Projects.Enqueue(call);
                return Result(name, Interlocked.Increment(ref nextId));
            case "UpdateProject":
            case "UpdateProjectWithRevitInfo":
                Projects.Enqueue(call);
                return Result(name, int.TryParse(call["project/AtomicID"], out var atomic) ? atomic : 0);
            case "UpdateProjectSession":
                Projects.Enqueue(call);
                return Response(name, new XElement(Tempuri + "ProjectSessionID", Interlocked.Increment(ref nextId)));
            default:
                throw new NotSupportedException($"{name} is not served by the cloud-state stand-in.");
        }
    }

    private static XElement Result(string operation, int value)
        => new(Tempuri + (operation + "Response"), new XElement(Tempuri + (operation + "Result"), value));

    private static XElement Response(string operation, params object[] resultContent)
        => new(Tempuri + (operation + "Response"), new XElement(Tempuri + (operation + "Result"), resultContent));

    private static string Envelope(XElement body)
        => new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(Soap + "Body", body))).ToString(SaveOptions.DisableFormatting);

    /// <summary>Leaf values of the body by path, e.g. "error/ex/Message".</summary>
    private static Dictionary<string, string> Flatten(XElement operation)
    {
        var fields = new Dictionary<string, string>();
        foreach (var leaf in operation.Descendants().Where(e => !e.HasElements))
        {
            var path = string.Join("/", leaf.AncestorsAndSelf().TakeWhile(e => e != operation).Reverse().Select(e => e.Name.LocalName));
            fields.TryAdd(path, leaf.Value);
        }
        return fields;
    }

    private static IReadOnlyDictionary<string, string> With(IReadOnlyDictionary<string, string> fields, string key, int value)
        => new Dictionary<string, string>(fields) { [key] = value.ToString() };

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        listener.Close();
        try { loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
