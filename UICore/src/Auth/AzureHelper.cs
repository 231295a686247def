using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Utilities.IO;

namespace UICore.Auth
{
    /// <summary>
    /// Signs the user in with MSAL against the B2C tenant, keeps the bearer token on a shared
    /// HttpClient, and uses that client to call the activation server.
    /// </summary>
    public class AzureHelper
    {
        static string cacheFilename = "aCache.bin";

        private readonly System.Net.Http.HttpClient webClient;
        private AuthenticationSettings settings;
        private readonly string? cacheDirectory;

        private IPublicClientApplication app;
        /// <summary>
        /// Candidate loopback ports for the interactive sign-in redirect; the app is rebuilt
        /// whenever the port changes because the redirect URI is fixed at build time.
        /// </summary>
        private static readonly int[] ports = new[] { 56987, 54321 };
        private int activePort;

        public AzureHelper(int environment, string? cacheDirectory)
        {
            this.cacheDirectory = cacheDirectory;
            settings = new AuthenticationSettings(environment);
            activePort = ports[0];
            app = BuildApp(settings, RedirectBuilder(activePort));
            // One client is reused for the whole session, so the Authorization header set at
            // sign-in applies to the later activation call.
            webClient = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromMinutes(1)
            };
        }

        /// <summary>
        /// Reads the field on the settings instance, so an increment made by ChangeEnvironment
        /// shows here before settings are rebuilt.
        /// </summary>
        public int EnvironmentId => settings?.EnvironmentId ?? -1;

        public string? TokenInfo { get; private set; } = null;

        public string? UserName { get; private set; }
        public string? UserId { get; private set; }

        public bool LoggedIn { get; private set; } = false;

        public string? UserEmail { get; private set; }

        public AuthResult? ActivationResult { get; private set; }

        private static IPublicClientApplication BuildApp(AuthenticationSettings settings, string redirectUri) =>
            PublicClientApplicationBuilder
                .Create(settings.ClientId)
                    .WithB2CAuthority(settings.AuthoritySignUpSignIn)
                    .WithRedirectUri(redirectUri)
                    .Build();

        /// <summary>
        /// Keeps the current port when it can be bound; otherwise switches to the first other free
        /// port. If none is free the app stays on the busy port.
        /// </summary>
        private void VerifyPort(int port)
        {
            if (!IsPortAvailable(port))
            {
                foreach (var nextPort in ports)
                {
                    if (nextPort != activePort && IsPortAvailable(nextPort))
                    {
                        activePort = nextPort;
                        this.app = BuildApp(settings, RedirectBuilder(activePort));
                        break;
                    }
                }
            }
        }

        private static string RedirectBuilder(int port)
        {
            return $"http://localhost:{port}";
        }

        private static bool IsPortAvailable(int port)
        {
            try
            {
                // Binding and releasing at once only tests the port at that instant; another
                // process can take it before the browser redirect arrives.
                TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException) { return false; }
        }

        public async Task<bool> Login(IntPtr handle)
        {
            VerifyPort(activePort);
            UserName = "not signed in";
            // The token cache is stored in cacheDirectory, which lets the silent attempt reuse a
            // previous session.
            var storageProperties = new StorageCreationPropertiesBuilder(cacheFilename, cacheDirectory).Build();
            MsalCacheHelper cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
            cacheHelper.RegisterCache(app.UserTokenCache);

            // Limits the interactive flows to three minutes; once it expires they end with
            // OperationCanceledException and Login returns false.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                TokenInfo = "silent";
                // Any failure here, including no cached account (a null account), falls through to
                // the interactive flow below.
                try  // attempts to silently acquire a token
                {
                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync();
                    IAccount? firstAccount = accounts.FirstOrDefault();
                    var result = await app.AcquireTokenSilent(settings.CombinedScopes, firstAccount)
                        .ExecuteAsync();
                    await SetToken(webClient, result);
                    Persist();

                }
                catch   // acquire token interactive
                {
                    TokenInfo = "interactive";
                    try
                    {
                        var authResult = await app.AcquireTokenInteractive(settings.CombinedScopes)
                            .WithParentActivityOrWindow(handle)
                            .WithUseEmbeddedWebView(false)
                            .ExecuteAsync(cts.Token);
                        await SetToken(webClient, authResult);
                        Persist();
                    }
                    catch (OperationCanceledException) 
                    { 
                        TokenInfo = $"Error Acquiring Token: timeout";
                        return false;  // silent fail... login was canceled
                    }

                }
            }
            catch (MsalException ex)
            {
                try
                {
                    // AADB2C90118 is the B2C error the user triggers by choosing forgotten
                    // password, so the flow restarts on the reset policy rather than being
                    // reported as a failure.
                    if (ex.Message.Contains("AADB2C90118"))
                    {
                        try
                        {
                            var authResult = await app.AcquireTokenInteractive(settings.CombinedScopes)
                                .WithParentActivityOrWindow(handle)
                                .WithPrompt(Prompt.SelectAccount)
                                .WithB2CAuthority(settings.AuthorityResetPassword)
                                .WithUseEmbeddedWebView(false)
                                .ExecuteAsync(cts.Token);
                            await SetToken(webClient, authResult);
                            Persist();
                            return true;
                        }
                        catch (OperationCanceledException)
                        {
                            TokenInfo = $"Error Acquiring Token: timeout";
                            return false;  // silent fail... login was canceled
                        }
                    }
                    // Any other MSAL error ends the sign-in, with the full exception text kept in
                    // TokenInfo.
                    TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{ex}";
                    return false;
                }
                catch (Exception msalEx)
                {
                    TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{msalEx}";
                    return false;
                }
            }
            catch (Exception ex)
            {
                TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{ex}";
                return false;
            }

            // Reached only after the silent or the interactive path has set the token.
            return true;
        }

        private void Persist()
        {
            try
            {
                LoggedIn = true;
            }
            catch { LoggedIn = false; }
        }

        private async Task SetToken(HttpClient client, AuthenticationResult result)
        {
            // The header is set before parsing, so the token is used even if reading the claims
            // fails below.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
            try
            {
                ParseUserInfo(result);

                // Only accounts whose address contains this domain make the extra Graph call; its
                // result is not used.
                if (UserEmail != null && UserEmail.Contains("testsso.example"))
                {
                    var emails = await GetEmails();
                }
            }
            catch (Exception ex)
            {
                // Parsing errors do not fail the login; they only replace the TokenInfo text.
                TokenInfo = $"Error Parsing Token:{Environment.NewLine}{ex}";
            }
        }

        public void ClearCredentials()
        {
            LoggedIn = false;
            webClient.DefaultRequestHeaders.Authorization = null;
            UserEmail = null;
            // Rebuilding the settings and the app drops in-memory accounts, and deleting the cache
            // file stops the next silent sign-in from finding the old user.
            settings = new AuthenticationSettings(EnvironmentId);
            activePort = ports[0];
            app = BuildApp(settings, RedirectBuilder(ports[0]));
            var cacheFile = System.IO.Path.Combine(cacheDirectory, cacheFilename);
            if (System.IO.File.Exists(cacheFile))
                FileHelper.DeleteFile(cacheFile);
            
        }

        /// <summary>
        /// Change the active environment for testing clientIds
        /// not to be used in production
        /// </summary>
        public void ChangeEnvironment()
        {
            // Cycles 0 to 3 and back to 0; only 1 and 3 have their own settings, so 0 and 2 both
            // give the dev values.
            settings.EnvironmentId++;
            if (settings.EnvironmentId > 3)
                settings.EnvironmentId = 0;
            // The new settings take the incremented id, so the next sign-in uses the new client
            // and tenant.
            settings = new AuthenticationSettings(EnvironmentId);
            activePort = ports[0];
            app = BuildApp(settings, RedirectBuilder(ports[0]));
        }

        /// <summary>
        /// Parse the claims from the authentication result token
        /// This happens inside the SetToken method after the Login method
        /// succeeds.
        /// </summary>
        /// <param name="authResult">the authentication result returned from the Login method</param>
        private void ParseUserInfo(AuthenticationResult authResult)
        {
            if (authResult == null)
                return;
            var user = ParseIdToken(authResult.IdToken);
            TokenInfo = "";

            // GetProperty throws when a claim is absent (name, oid, signInName, iss),
            // which aborts the rest of the parse and leaves SetToken to report it.
            TokenInfo += "Name: " + user.GetProperty("name").GetString() + Environment.NewLine;
            UserName = user.GetProperty("name").GetString();
            TokenInfo += "User Identifier: " + user.GetProperty("oid").GetString() + Environment.NewLine;   // GUID
            UserId = user.GetProperty("oid").GetString();
            if (user.TryGetProperty("jobTitle", out JsonElement jobTitle))
                TokenInfo += "Job Title: " + jobTitle.GetString() + Environment.NewLine;

            UserEmail = user.GetProperty("signInName").GetString();

            // When an emails array is present its first entry replaces signInName as UserEmail,
            // and that is the address sent for activation.
            if (user.TryGetProperty("emails", out JsonElement emailsArray) && emailsArray.ValueKind == JsonValueKind.Array)
            {
                UserEmail = emailsArray[0].GetString();
                TokenInfo += "Emails: " + emailsArray[0].GetString() + Environment.NewLine;
            }
            
            TokenInfo += "Identity Provider: " + user.GetProperty("iss").GetString() + Environment.NewLine;
            TokenInfo += $"Expires On: {authResult.ExpiresOn}" + Environment.NewLine;
            // This line prints ExpiresOn again, so both expiry lines show the same value.
            TokenInfo += $"Extended Expires On: {authResult.ExpiresOn}" + Environment.NewLine;
        }

        /// <summary>
        /// This function is used to retrieve user emails from the azure graph api
        /// It requires a different token with a different scope from the
        /// initial login token.
        /// </summary>
        /// <returns></returns>
        private async Task<string[]> GetEmails()
        {
            var jsonResult = await webClient.GetAsync("https://graph.microsoft.com/v1.0/users?$select=mail,displayName");

            var content = await jsonResult.Content.ReadAsStringAsync();
            try
            {
                var users = System.Text.Json.JsonSerializer.Deserialize<string[]>(content);
            }
            catch
            {
                return Array.Empty<string>();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Decode the token claims from the base 64 encoded JWT token
        /// </summary>
        /// <param name="idToken">The authentication token</param>
        /// <returns>A JsonElement that contains the decoded token claims</returns>
        private static JsonElement ParseIdToken(string idToken)
        {
            // Get the piece with actual user info
            idToken = idToken.Split('.')[1];
            idToken = Base64UrlDecode(idToken);
            return JsonDocument.Parse(idToken).RootElement;
        }

        /// <summary>
        /// Decode the token claims
        /// </summary>
        /// <param name="s">base64 encoded JWT token string</param>
        /// <returns></returns>
        private static string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4 because JWT segments omit padding, e.g. a length of 22 gains
            // two "=" to reach 24.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            var byteArray = Convert.FromBase64String(s);
            var decoded = System.Text.Encoding.UTF8.GetString(byteArray, 0, byteArray.Count());
            return decoded;
        }

        /// <summary>
        /// Activate the application calls the same function as the activation handler
        /// but sets the result of the activation operation within the Helper class
        /// not within the handler, which is the same object as the Helper for 
        /// purposes of general workflow
        /// </summary>
        /// <returns>An AuthResult</returns>
        public async Task<AuthResult?> Activate()
        {
            ActivationResult = await ActivateApplicationAsync();
            return ActivationResult;
        }

        /// <summary>
        /// Activate the Application by querying the Visual Server
        /// The activation flow is:
        /// A) Authenticate with Azure AD B2C with a user and password
        ///         -This confirms that a user is a registered user in Active Directory,
        ///           must not be deleted.  The user is either a permanent user or a guest user.
        /// B) A valid user is looked up in the Visual Server via their email address
        ///         -confirms the user is a visual user, If a user is guest, and there is no corresponding
        ///         user in the visual server, an error is returned with the result for optional guest
        ///         activation (automatically adding them to the system)
        /// C) ApplicationStatus and user license status is verified
        ///         -if the user is not already a license holder, they can optionally be registered as a trial
        ///         user on the server.  
        /// </summary>
        /// <returns>An AuthResult</returns>
        private async Task<AuthResult?> ActivateApplicationAsync()
        {
            // Activation needs the address from the token claims, so it fails with BadRequest
            // before any request if sign-in did not set it.
            if (string.IsNullOrEmpty(UserEmail))
                return new AuthResult(HttpStatusCode.BadRequest, new ErrorResponse("User email is not set"));

            var values = new Dictionary<string, string>
            {
                { "email", UserEmail },
                { "version", Turbolift.Utilities.InstallerVersion().ToString() ?? string.Empty },
                { "device", Environment.MachineName }
            };

            webClient.DefaultRequestHeaders.Accept.Clear();
            webClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            try
            {
                // Uses the bearer header set at sign-in along with the JSON accept header set just
                // above.
                var response = await webClient.PostAsync(settings.ActivationUrl, new FormUrlEncodedContent(values));
                string content = await response.Content.ReadAsStringAsync();
                

                try
                {
                    // A body counts as success only when it holds a non-empty email, whatever the
                    // HTTP status.
                    var okResult = System.Text.Json.JsonSerializer.Deserialize<ActivationResponse>(content, new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                    if (okResult != null && !string.IsNullOrEmpty(okResult.Email))
                        return new AuthResult(true, HttpStatusCode.OK, okResult);
                }
                catch (JsonException)
                { }

                try
                {
                    // Any other JSON object becomes an error carrying the server status; non-JSON
                    // bodies fall through to the status checks below.
                    var errorResult = JsonSerializer.Deserialize<ErrorResponse>(content, new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                    if (errorResult != null)
                        return new AuthResult(response.StatusCode, errorResult);
                }
                catch (JsonException)
                { }

                // Only 401 and 403 get their own messages; other 4xx codes return a null error.
                if ((int)response.StatusCode < 500 && (int)response.StatusCode > 399)
                {
                    if (response.StatusCode == HttpStatusCode.Forbidden) // 403
                        return new AuthResult(response.StatusCode, new ErrorResponse("You do not have permissions to use Visual Lighting"));
                    if (response.StatusCode == HttpStatusCode.Unauthorized) // 401
                        return new AuthResult(response.StatusCode, new ErrorResponse("Your login was not recognized"));
                    return new AuthResult(response.StatusCode, null);
                }
                else if ((int)response.StatusCode > 499)
                    return new AuthResult(response.StatusCode, new ErrorResponse("Unable to authorize due to server error, try again later"));
                return new AuthResult(response.StatusCode, new ErrorResponse("Unable to authorize, unexpected status code"));
            }
            catch (HttpRequestException ex)
            {
                // Only transport failures are caught here; the status is null because no response
                // arrived.
                return new AuthResult(null, new ErrorResponse("Unexpected error during authorization"))
                {
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Data structure for Authentication Result object
        /// </summary>
        public class AuthResult
        {
            /// <summary>
            /// The success form; the error form always sets IsSuccess to false.
            /// </summary>
            public AuthResult(bool success, HttpStatusCode? status, ActivationResponse? activation)
            {
                IsSuccess = success;
                StatusCode = status;
                Activation = activation;
            }

            public AuthResult(HttpStatusCode? status, ErrorResponse? error)
            {
                IsSuccess = false;
                StatusCode = status;
                Error = error;
            }

            /// <summary>
            /// True if the activation succeed
            /// </summary>
            public bool IsSuccess { get; init; }

            /// <summary>
            /// The HTTP Status Code returned from the activation
            /// can be null if we didn't actually perform a query, but
            /// an error occurred in detection, etc.
            /// </summary>
            public HttpStatusCode? StatusCode { get; init; }

            /// <summary>
            /// A structured ActivationResponse object that is returned from the activation process
            /// this object must be validated to determine the version and trial or license status of the
            /// current application
            /// </summary>
            public ActivationResponse? Activation { get; init; }

            public ErrorResponse? Error { get; init; }

            public Exception? Exception { get; init; }

        }

        /// <summary>
        /// Data structure for a successful application activation
        /// </summary>
        public class ActivationResponse
        {
            public string? AuthMode { get; set; }
            public int UID { get; set; }
            public string? Email { get; set; }
            public string? Name { get; set; }
            public string? Company { get; set; }
            public string? LicenseNumber { get; set; }
            public string? NotificationMessage { get; set; }

        }

        /// <summary>
        /// Data structure for an unsuccessful application activation 
        /// </summary>
        public class ErrorResponse
        {
            public ErrorResponse(string? msg)
            {
                Message = msg;
            }

            public ErrorResponse() { }


            /// <summary>
            /// Bound from the error body; the HTTP status is held in AuthResult.StatusCode.
            /// </summary>
            public int StatusCode { get; set; }

            public string? Message { get; set; }
        }
    }
}
