// Stand-in for the vendor's licence (activation) server that WarpBridge's LicensingClient posts to
// (vl3Activate.ashx, vl3UpdateSession.ashx, vl3Deactivate.ashx under ".../Services/Auth").
// The real server cannot be had. This one listens on 127.0.0.1 only and ALWAYS refuses:
// a well-formed encrypted request is answered 403 Forbidden, a malformed one 400 Bad Request.
// It grants no licence, trial or session, and holds no key.
using System.Net;
using System.Text.Json;

namespace LicenseServerStub
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _loop = Task.CompletedTask;

        /// <summary>Base URL to give LicensingClient, e.g. http://127.0.0.1:5297/Services/Auth</summary>
        public string BaseUrl { get; }

        /// <summary>Number of requests refused so far.</summary>
        public int Refused => _refused;
        private int _refused;

        public LicenseServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/Services/Auth";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public LicenseServer Start()
        {
            _listener.Start();
            _loop = Task.Run(LoopAsync);
            return this;
        }

        private async Task LoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { await HandleAsync(ctx); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body;
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                body = await reader.ReadToEndAsync();

            int status;
            string reason;
            if (req.HttpMethod != "POST" || !req.Url!.AbsolutePath.StartsWith("/Services/Auth/", StringComparison.OrdinalIgnoreCase)
                || !req.Url.AbsolutePath.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
            {
                status = 404; reason = "Not Found";
            }
            else if (!IsEncryptedRequest(body))
            {
                status = 400; reason = "Bad Request";
            }
            else
            {
                status = 403; reason = "Licence refused (stand-in server)";
            }

            Interlocked.Increment(ref _refused);
            Console.WriteLine($"LicenseServer: {req.HttpMethod} {req.Url!.AbsolutePath} -> {status}");
            ctx.Response.StatusCode = status;
            ctx.Response.StatusDescription = reason;
            ctx.Response.Close();
        }

        // The client sends {"EncryptedKey": "...", "Data": "..."} (LicensingModels.EncryptedRequest).
        private static bool IsEncryptedRequest(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("EncryptedKey", out var key) && key.ValueKind == JsonValueKind.String
                    && doc.RootElement.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.String;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { _listener.Stop(); } catch { }
            _listener.Close();
        }

        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5297;
            using var server = new LicenseServer(port).Start();
            Console.WriteLine($"LicenseServer (stand-in, always refuses) listening on {server.BaseUrl}");
            var done = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
            await done.Task;
        }
    }
}
