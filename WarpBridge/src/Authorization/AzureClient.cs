using Microsoft.Identity.Client;
using Serilog;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Turbolift.WarpClasses;
using WarpBridge.Licensing;
using static WarpBridge.Licensing.LicensingModels;

namespace WarpBridge.Authorization
{
    /// <summary>
    /// Signs the user in through MSAL against a B2C authority, keeps the token cache in a file
    /// under the cache directory, reads identity claims from the ID token and forwards the access
    /// token to the licensing client. Dispose unregisters the cache and disposes both HTTP clients.
    /// </summary>
    class AzureClient: IDisposable
    {
        private static string cacheFilename = "aCache.bin";

        private readonly LicensingClient licensingClient;
        private readonly HttpClient webClient;
        private AzureSettings settings;
        private readonly string cacheDirectory;
        private IPublicClientApplication app;
        private Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper? _cacheHelper;
        private int activePort;


        /// <summary>
        /// The client starts on the first configured port; VerifyPort may switch to another one
        /// before each sign-in.
        /// </summary>
        public AzureClient(int environment, string cacheDirectory)
        {
            this.cacheDirectory = cacheDirectory;
            settings = new AzureSettings(environment);
            activePort = settings.Ports[0];
            app = BuildApp(settings, RedirectBuilder(activePort));

            webClient = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
            licensingClient = new LicensingClient(settings.ActivationUrl, cacheDirectory);
        }

        public int EnvironmentId => settings.EnvironmentId;
        public string? TokenInfo { get; private set; }
        public string? UserName { get; private set; }
        public string? UserId { get; private set; }
        public bool LoggedIn { get; private set; }
        public string? UserEmail { get; private set; }
        public string? JobTitle { get; private set; }
        public string? AccessToken { get; private set; }
        /// <summary>
        /// The most recent authorization result.
        /// </summary>
        internal WarpLicenseResult? AuthorizationResult { get; private set; }

        private static IPublicClientApplication BuildApp(AzureSettings settings, string redirectUri)
        {
            return PublicClientApplicationBuilder
                .Create(settings.ClientId)
                .WithB2CAuthority(settings.AuthoritySignUpSignIn)
                .WithRedirectUri(redirectUri)
                .Build();
        }

        /// <summary>
        /// MSAL requires the exact same port of the original sign-in. If you re-call AcquireTokenInteractive with a different port, MSAL will complain with:
        /// <code>
        /// Redirect URI http://localhost:54322 does not match expected redirect URI.
        /// </code>
        /// </summary>
        private void VerifyPort(int port)
        {
            // When the current port is free, nothing changes, so a working redirect URI is kept
            // for as long as possible.
            if (!IsPortAvailable(port))
            {
                // if the original port is not available, look for an alternative port:
                foreach (int newPort in settings.Ports)
                {
                    if (newPort != activePort && IsPortAvailable(newPort))
                    {
                        // switch to the new port
                        activePort = newPort;
                        // The redirect URI is fixed at build time, so a port change needs a new
                        // application instance. That instance is built before the cache helper is
                        // registered in Authenticate.
                        app = BuildApp(settings, RedirectBuilder(activePort));
                        // Only the first free alternative is taken. If every port is busy,
                        // activePort stays as it was and sign-in goes ahead with the busy port.
                        return;
                    }
                }
            }
        }

        private static string RedirectBuilder(int port)
        {
            return $"http://localhost:{port}";
        }

        /// <summary>
        /// This check only holds at the moment it runs: another process can take the port between
        /// Stop and the browser redirect.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                // This line binds a TcpListener to the loopback interface on the specified port.
                TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, port);

                // This line starts the TcpListener, which begins listening for incoming connections on the specified port. 
                // If the port is already in use, or if there is another issue preventing the listener from starting, 
                // this method will throw a SocketException.
                listener.Start();

                // This line immediately stops the TcpListener after successfully starting it. 
                // This releases the port, making it available for other connections. 
                // It’s important to stop the listener after checking availability to avoid occupying the port unnecessarily.
                listener.Stop();

                // Indicate that the port is available
                return true;
            }
            catch (SocketException)
            {
                // The port is already in use
                return false;
            }
        }


        /// <summary>
        /// Authenticate using the local cache and/or prompt for user interaction (if the local cache does not work)
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Authenticate(bool interactive = true)
        {
            // This must run before the cache is registered, because a port switch replaces app,
            // and app.UserTokenCache belongs to that instance.
            VerifyPort(activePort);

            UserName = null;
            // Any helper left from an earlier call is detached before a new one is created, so
            // that only one helper is registered on the current cache.
            UnregisterCacheHelper();

            // WithLinuxUnprotectedFile only applies off Windows (no keyring there); Windows keeps
            // its protected cache file.
            var storageProperties = new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder(cacheFilename, cacheDirectory)
                .WithLinuxUnprotectedFile().Build();
            var helper = await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(storageProperties);
            helper.RegisterCache(app.UserTokenCache);
            _cacheHelper = helper;

            // The three-minute limit applies only to the interactive calls, which receive
            // cts.Token. The silent call does not use it.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
            {
                try
                {
                    TokenInfo = "silent";
                    try
                    {
                        var accounts = await app.GetAccountsAsync();
                        // With no cached account, firstAccount is null, the silent call throws,
                        // and the flow falls through to the interactive path or returns false.
                        var firstAccount = accounts.FirstOrDefault();
                        var authResult = await app.AcquireTokenSilent(settings.CombinedScopes, firstAccount).ExecuteAsync();
                        SetToken(webClient, authResult);
                    }
                    catch (Exception acquisitionFailure)
                    {
                        if (!interactive)
                        {
                            TokenInfo = "Silent token acquisition failed:" + Environment.NewLine
                                        + acquisitionFailure.Message;
                            // On silent failure only the in-memory state is cleared. The token
                            // file and the offline licensing state stay in place.
                            ClearInMemoryCredentials();
                            // Do not delete the cache: it may still contain a valid refresh token.
                            return false;
                        }
                        else
                        {
                            TokenInfo = "interactive";
                            try
                            {
                                // Sign in through the system browser rather than an embedded web view.
                                var interactiveResult = await app
                                    .AcquireTokenInteractive(settings.CombinedScopes)
                                    .WithUseEmbeddedWebView(false)
                                    .ExecuteAsync(cts.Token);

                                // create the web service client, with the signed-in user's authentication
                                SetToken(webClient, interactiveResult);
                            }
                            catch (OperationCanceledException)
                            {
                                TokenInfo = "Error Acquiring Token: timeout";
                                // A timed-out interactive sign-in clears everything, including the
                                // cache file and the offline licensing state.
                                ClearCredentials();
                                return false;
                            }
                        }
                    }
                }
                catch (MsalException aquireException)
                {
                    try
                    {
                        // This B2C error code is matched as text in the exception message. In that
                        // case the user is sent through the reset-password authority instead of
                        // the sign-up/sign-in authority.
                        if (aquireException.Message.Contains("AADB2C90118"))
                        {
                            var authResult = await app.AcquireTokenInteractive(settings.CombinedScopes)
                                                .WithPrompt(Prompt.SelectAccount)
                                                .WithB2CAuthority(settings.AuthorityResetPassword)
                                                .WithUseEmbeddedWebView(false)
                                                .ExecuteAsync(cts.Token);
                            SetToken(webClient, authResult);
                        }
                        else
                        {
                            // Other MSAL errors return false without clearing any credentials.
                            TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{aquireException}";
                            return false;
                        }
                    }
                    catch (Exception anyException)
                    {
                        TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{anyException}";
                        return false;
                    }
                }
                catch (Exception outerException)
                {
                    TokenInfo = $"Error Acquiring Token:{Environment.NewLine}{outerException}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Authorize the user based on the activation approach on the licensing web service
        /// </summary>
        /// <returns></returns>
        public async Task<WarpLicenseResult> Authorize()
        {
            AuthorizationResult = await AuthorizeApplicationAsync();
            return AuthorizationResult;
        }

        /// <summary>
        /// End the session, so that a license count is decremented
        /// </summary>
        /// <returns></returns>
        public async Task<WarpSessionResult> EndSession()
        {
            // The licensing client tracks which session to deactivate. A failed call still
            // produces a result, with IsSuccess false and the error fields filled in.
            VL3Result<DeactivateResponse> result = await licensingClient.DeactivateAsync();
            return MapSession(result.IsSuccess, result.Data?.StatusCode, result.Data?.Message, result.Error); 
        }


        private void SetToken(HttpClient client, Microsoft.Identity.Client.AuthenticationResult result)
        {
            // The same access token goes to three places: the default header on webClient, the
            // AccessToken property and the licensing client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
            AccessToken = result.AccessToken;
            licensingClient.SetToken(result.AccessToken);

            // LoggedIn is set before the claims are parsed, so a token that cannot be parsed still
            // counts as signed in. In that case TokenInfo holds the parse error.
            LoggedIn = true;

            try
            {
                ParseUserInfo(result);
            }
            catch (Exception ex)
            {
                TokenInfo = $"Error Parsing Token:{Environment.NewLine}{ex}";
            }
        }



        /// <summary>
        /// This performs a full sign-out. The order matters: the cache is unregistered before app
        /// is rebuilt, since UnregisterCacheHelper reads app.UserTokenCache.
        /// </summary>
        public void ClearCredentials()
        {
            ClearInMemoryCredentials();
            UnregisterCacheHelper();
            // The application is rebuilt on the current activePort, so a port chosen earlier by
            // VerifyPort is kept.
            ResetAuthenticationClient(this.EnvironmentId);

            // Remove the cached auth info:
            File.Delete(Path.Combine(cacheDirectory, cacheFilename));
            licensingClient.ClearOfflineState();
        }


        /// <summary>
        /// JobTitle and TokenInfo are not reset here.
        /// </summary>
        private void ClearInMemoryCredentials()
        {
            LoggedIn = false;
            AccessToken = null;
            UserName = null;
            UserEmail = null;
            UserId = null;
            AuthorizationResult = null;
            webClient.DefaultRequestHeaders.Authorization = null;
        }

        private void ResetAuthenticationClient(int environment)
        {
            settings = new AzureSettings(environment);
            app = BuildApp(settings, RedirectBuilder(activePort));
        }

        private void UnregisterCacheHelper()
        {
            _cacheHelper?.UnregisterCache(app.UserTokenCache);
            _cacheHelper = null;
        }

        private void ParseUserInfo(Microsoft.Identity.Client.AuthenticationResult? authResult)
        {
            if (authResult is not null)
            {
                JsonElement user = ParseIdToken(authResult.IdToken);

                UserName = BuildUserName(user);
                UserId = ReadStringClaim(user, "oid");
                // A signInName claim takes priority over the first entry of the emails array.
                UserEmail = ReadStringClaim(user, "signInName") ?? ReadEmailClaim(user);
                JobTitle = ReadStringClaim(user, "jobTitle");

                TokenInfo = "";
                TokenInfo += "Name: " + UserName + Environment.NewLine;
                TokenInfo += "User Identifier: " + UserId + Environment.NewLine;

                if (JobTitle is not null)
                    TokenInfo += "Job Title: " + JobTitle + Environment.NewLine;

                if (UserEmail is not null)
                    TokenInfo += "Emails: " + UserEmail + Environment.NewLine;

                TokenInfo += "Identity Provider: " + ReadStringClaim(user, "iss") + Environment.NewLine;
                TokenInfo += $"Expires On: {authResult.ExpiresOn}" + Environment.NewLine;
                TokenInfo += $"Extended Expires On: {authResult.ExtendedExpiresOn}" + Environment.NewLine;
            }
        }

        /// <summary>
        /// The claims come from the middle segment of the JWT (header.payload.signature). The
        /// signature is not checked here. A token with fewer than two dot-separated parts throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static JsonElement ParseIdToken(string idToken)
        {
            // Parse the token to extract the claims
            string[] claims = idToken.Split('.');
            // Base64 decode the token.
            string encodedClaims = claims[1];
            encodedClaims = Base64UrlDecode(encodedClaims);
            // Parse the JSON payload.
            JsonDocument jwtPayload = JsonDocument.Parse(encodedClaims);
            JsonElement root = jwtPayload.RootElement;
            return root;
        }

        /// <summary>
        /// Build a display name from The B2C token claims, falling back to the legacy 'name' claim
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        internal static string? BuildUserName(JsonElement user)
        {
            string? givenName = ReadStringClaim(user, "given_name");
            string? familyName = ReadStringClaim(user, "family_name");

            // A full name is used only when both parts are non-empty. Otherwise whichever part is
            // present is used. When neither is present, the method falls back to the "name" claim.
            string? displayName = givenName switch
            {
                not null and not "" when familyName is not null and not "" => $"{givenName} {familyName}",
                not null and not "" => givenName,
                _ when familyName is not null and not "" => familyName,
                _ => null,
            };

            return displayName ?? ReadStringClaim(user, "name");
        }

        /// <summary>
        /// The result is null for a missing claim, a non-string claim, or a claim that is only
        /// whitespace. Any other value is trimmed.
        /// </summary>
        private static string? ReadStringClaim(JsonElement user, string claim)
        {
            // .GetString(); only works on a token with value kind of Json String, else it Throws an exception
            string value;

            if (user.TryGetProperty(claim, out var element) && element.ValueKind == JsonValueKind.String)
            {
                if ((value = element.GetString()) != null && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        private static string? ReadEmailClaim(JsonElement user)
        {
            // .GetString(); only works on a token with value kind of Json String, else it Throws an exception.
            // The B2C policy emits the email address claim as an array named "emails" (plural), not a flat "email" string.
            string value;

            if (user.TryGetProperty("emails", out var element)
                && element.ValueKind == JsonValueKind.Array
                && element.GetArrayLength() > 0)
            {
                // Only the first address is read. A non-string first element makes GetString
                // throw.
                if ((value = element[0].GetString()) != null && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        private static string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');

            // The input is padded to a multiple of 4. For example, a length of 10 gets (4 - 2) % 4
            // = 2 '=' characters, and a length of 12 gets none.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');

            byte[] bytes = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Count());
        }

        /// <summary>
        /// Activates a licensing session for the authenticated user's email.
        /// </summary>
        /// <returns></returns>
        private async Task<WarpLicenseResult> AuthorizeApplicationAsync()
        {
            // Activation is keyed by email, so without an email claim the licensing service is
            // never called.
            if (string.IsNullOrEmpty(UserEmail))
            {
                return new WarpLicenseResult { IsSuccess = false, ErrorMessage = "User email is not set" };
            }

            try
            {
                // Every user-initiated authorization is a fresh online activation: no offline
                // fallback (the bridge passes allowOffline = !forceRefresh the same way).
                var result = await licensingClient.ActivateAsync(email: UserEmail, appVersion: Turbolift.Utilities.InstallerVersion().ToString(), allowOfflineFallback: false);
                var warpResult = MapToWarpLicenseResult(result);
                PopulateAuthenticatedIdentity(warpResult);
                return warpResult;
            }
            catch (HttpRequestException ex)
            {
                var warpResult = new WarpLicenseResult { IsSuccess = false, ErrorMessage = ex.Message };
                PopulateAuthenticatedIdentity(warpResult);
                return warpResult;
            }
        }

        /// <summary>
        /// Populates identity fields on the WarpLicenseResult from the authenticated user, where the result lacks them.
        /// </summary>
        private void PopulateAuthenticatedIdentity(WarpLicenseResult licenseResult)
        {
            // Values the service returned take priority. The token identity only fills in empty
            // fields.
            if (string.IsNullOrEmpty(licenseResult.Email))
            {
                licenseResult.Email = UserEmail;
            }

            if (string.IsNullOrEmpty(licenseResult.Name))
            {
                licenseResult.Name = UserName;
            }
        }

        internal static WarpLicenseResult MapToWarpLicenseResult(VL3Result<ActivationResponse> result)
        {
            ActivationResponse? response = result.Data;
            // Offline mode is recognised only by this case-insensitive prefix on WarningMessage.
            bool isOffline = response?.WarningMessage?.StartsWith("Offline mode", StringComparison.OrdinalIgnoreCase) == true;

            var warpResult = new WarpLicenseResult
            {
                IsSuccess = result.IsSuccess,
                IsOffline = isOffline,
                Uid = response?.UID,
                VisualID = response?.VisualID ?? 0,
                SessionId = response?.SessionID ?? 0,
                Email = response?.Email,
                Name = response?.Name,
                Company = response?.Company,
                LicenseNumber = response?.LicenseNumber,
                LicenseStatusRaw = response?.Status,
                NotificationMessage = response?.NotificationMessage,
                WarningMessage = response?.WarningMessage,
                ErrorMessage = response?.ErrorMessage ?? result.Error?.Message,
                ErrorCode = result.Error?.ErrorCode ?? 0,
            };

            warpResult.Status = ClassifyStatus(result, isOffline);
            // Priority order is error, then notification, then warning.
            warpResult.Message = warpResult.ErrorMessage ?? warpResult.NotificationMessage ?? warpResult.WarningMessage;
            return warpResult;
        }

        internal static LicenseStatus ClassifyStatus(VL3Result<ActivationResponse> result, bool isOffline)
        {
            // A successful result from an offline cache is reported as OfflineCacheValid, whatever
            // its stored Status says.
            if (result.IsSuccess && result.Data != null)
            {
                if (isOffline)
                {
                    return LicenseStatus.OfflineCacheValid;
                }

                // The Status text is compared after trimming and lower-casing. A null or
                // unrecognised status maps to Unknown.
                return result.Data.Status?.Trim().ToLowerInvariant() switch
                {
                    "full" => LicenseStatus.Licensed,
                    "trial" => LicenseStatus.Trial,
                    "invalid" => LicenseStatus.Expired,
                    _ => LicenseStatus.Unknown,
                };
            }

            int errorCode = result.Error?.ErrorCode ?? 0;
            string message = result.Error?.Message?.ToLowerInvariant() ?? string.Empty;

            // Any code of 500 or above, and 408, counts as a temporary outage. This test comes
            // first, so a 5xx response whose message mentions seats or expiry is still
            // ServiceUnavailable.
            if (errorCode == 503 || errorCode == 408 || errorCode >= 500)
            {
                return LicenseStatus.ServiceUnavailable;
            }

            if (errorCode == 402)
            {
                return LicenseStatus.Expired;
            }

            // The message is checked before 401/403, so an auth failure whose message mentions
            // "seat" or "expired" is not classed as Unauthorized.
            if (message.Contains("seat"))
            {
                return LicenseStatus.SeatsExhausted;
            }

            if (message.Contains("expired"))
            {
                return LicenseStatus.Expired;
            }

            if (errorCode == 401 || errorCode == 403)
            {
                return LicenseStatus.Unauthorized;
            }

            // A missing error, where the error code defaults to 0, ends up here.
            return LicenseStatus.ServerError;
        }


        private static WarpSessionResult MapSession(bool isSuccess, string? statusCode, string? message, Licensing.LicensingModels.ErrorResponse? error)
        {
            return new WarpSessionResult
            {
                IsSuccess = isSuccess,
                StatusCode = statusCode,
                Message = message ?? error?.Message,
                ErrorCode = error?.ErrorCode ?? 0,
            };
        }

        public void Dispose()
        {
            UnregisterCacheHelper();
            webClient.Dispose();
            licensingClient.Dispose();
        }
    }
}
