/*
 * Talks to the licensing server to activate, keep alive and deactivate a session for this machine,
 * and falls back to a locally cached license when the server cannot be reached. Every server call
 * goes through SendRequestAsync, which encrypts the request with LicensingEncryption, posts it,
 * and maps HTTP, transport and decryption failures onto ErrorResponse codes such as 408, 503 and
 * 500. SetToken must be called before ActivateAsync or UpdateSessionAsync, or they throw. A
 * successful activation records the session ID and starts a ten-minute heartbeat that calls
 * UpdateSessionAsync; DeactivateAsync and Dispose stop it. Online activation also writes an
 * encrypted state file that TryOfflineActivation reads back within a five-day grace period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using static WarpBridge.Licensing.LicensingModels;

namespace WarpBridge.Licensing
{
    internal class LicensingClient : IDisposable
    {
        /// <summary>
        /// Per-instance client with a 30-second timeout; SetToken puts the bearer header on it, so
        /// every later request carries that token.
        /// </summary>
        private readonly HttpClient _httpClient;
        // Shared client for lightweight internet-availability checks. Kept Timeout short
        // so offline fallback paths do not hang on DNS/connect stalls.
        private static readonly HttpClient _connectivityClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5),
        };
        private readonly string _baseUrl;
        private readonly string _offlineStateFile;
        /// <summary>
        /// Counted in whole days from the cached LastOnlineDate; see TryOfflineActivation for how
        /// the remainder is derived.
        /// </summary>
        private const int OfflineGracePeriodDays = 5;
        private bool _tokenSet = false;
        private string? _jwtToken;
        /// <summary>
        /// Computed once in the constructor; it is sent with every request and stored in the
        /// offline state, where a mismatch makes the cached file be ignored.
        /// </summary>
        private readonly string _machineKey;
        private Timer? _heartbeatTimer;
        /// <summary>
        /// Set from the ActivationResponse in SendRequestAsync; zero or less means no session,
        /// which makes DeactivateAsync return a 400 result and heartbeats return without calling
        /// the server.
        /// </summary>
        private int _sessionId = 0;
        private bool _disposed = false;

        /// <summary>
        /// Serializes StartTimer and StopTimer, so concurrent callers cannot both create a timer or
        /// both dispose the same one.
        /// </summary>
        private readonly object _timerLock = new object();

        public LicensingClient(string baseUrl, string appDataPath)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30),
            };

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            _offlineStateFile = Path.Combine(appDataPath, "license.bin");
            _machineKey = GetMachineKey();
        }

        public LicensingClient(string baseUrl, string jwtToken, string appDataPath)
            : this(baseUrl, appDataPath)
        {
            SetToken(jwtToken);
        }

        /// <summary>
        /// Calling this again replaces the Authorization header on the shared client, so requests
        /// already issued keep their old token and later ones use the new one.
        /// </summary>
        public void SetToken(string jwtToken)
        {
            _jwtToken = jwtToken;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtToken);
            _tokenSet = true;
        }

        /// <summary>
        /// Tries online activation first; on success it caches the result for offline use. On
        /// failure it may rewrite the message after a connectivity probe, then decides whether a
        /// cached license may stand in. Whatever path is taken, the returned Data is non-null and
        /// carries the online error text in ErrorMessage.
        /// </summary>
        public async Task<VL3Result<ActivationResponse>> ActivateAsync(string email, string appVersion, bool allowOfflineFallback = true)
        {
            if (!_tokenSet)
            {
                throw new InvalidOperationException("JWT token is not set. Call SetToken() before activating.");
            }

            var request = new ActivationRequest
            {
                Email = email,
                MachineKey = _machineKey,
                AppVersion = appVersion,
                Authorization = _jwtToken,
            };

            var result = await SendRequestAsync<ActivationRequest, ActivationResponse>("vl3Activate.ashx", request);

            // Only a decrypted online success rewrites the cache, which resets LastOnlineDate and
            // so restarts the grace period.
            if (result.IsSuccess && result.Data != null)
            {
                Log.Debug("[LicensingClient] Online activation succeeded; saving offline license state");
                SaveOfflineState(result.Data);
                return result;
            }

            var errorMessage = result.Error?.Message;

            // Classify network-level failures so we can show a friendlier message than
            // the raw "HttpRequestException: ..." that the SendAsync catch would produce.
            if (result.Error != null)
            {
                // For the two transport codes the message is replaced by one that distinguishes
                // "no internet" from "server down", using an independent probe rather than the
                // licensing host.
                if (result.Error.ErrorCode == 503 || result.Error.ErrorCode == 408)
                {
                    var hasInternet = await CheckInternetConnectivityAsync();
                    errorMessage = hasInternet
                        ? "The activation server is currently unavailable. Please try again later."
                        : "No internet connection detected. Please connect to the internet and try again.";
                    result.Error.Message = errorMessage;
                    Log.Warning(
                        "[LicensingClient] Activation request failed with {ErrorCode}. InternetAvailable={InternetAvailable}",
                        result.Error.ErrorCode,
                        hasInternet);
                }
            }

            // 4xx responses and a small allow-list of "definitely unauthorized" error codes
            // must NOT fall back to offline state. 503 (server unavailable) and 408 (timeout)
            // are the genuine offline cases; 404, 400, 401, 403 are real auth failures and we
            // surface them rather than letting a stale cached license re-grant access.
            var isOfflineTransportFailure = result.Error != null
                && (result.Error.ErrorCode == 408 || result.Error.ErrorCode == 503
                    || result.Error.ErrorCode >= 500);

            // Example: a 401 from the server gives isOfflineTransportFailure false, so it returns
            // here with its message copied into Data.ErrorMessage; a 502 or a 408 with fallback
            // allowed goes on to the cached license.
            if (!allowOfflineFallback || !isOfflineTransportFailure)
            {
                Log.Information(
                    "[LicensingClient] Offline activation fallback skipped. AllowOfflineFallback={AllowOfflineFallback} ErrorCode={ErrorCode}",
                    allowOfflineFallback,
                    result.Error?.ErrorCode);

                // Data is created when absent so callers can always read ErrorMessage without a
                // null check.
                if (result.Data == null)
                {
                    result.Data = new ActivationResponse();
                }

                result.Data.ErrorMessage = errorMessage ?? string.Empty;
                return result;
            }

            var offlineResult = TryOfflineActivation();
            if (offlineResult.IsSuccess && offlineResult.Data != null)
            {
                // The offline result keeps the online error text in ErrorMessage alongside the
                // days-remaining text TryOfflineActivation put in WarningMessage.
                offlineResult.Data.ErrorMessage = errorMessage ?? string.Empty;
                return offlineResult;
            }

            // The cached license was also unusable: the online result is returned, so the caller
            // sees the online error rather than the offline reason, which is only logged.
            if (result.Data == null)
            {
                result.Data = new ActivationResponse();
            }

            result.Data.ErrorMessage = errorMessage ?? string.Empty;
            return result;
        }
        
        /// <summary>
        /// Keep-alive call used by the heartbeat; it sends only the session ID and machine key, and
        /// failures come back inside the result rather than as exceptions.
        /// </summary>
        public async Task<VL3Result<UpdateSessionResponse>> UpdateSessionAsync(int sessionId)
        {
            if (!_tokenSet)
            {
                throw new InvalidOperationException("JWT token is not set. Call SetToken() before activating.");
            }

            var request = new UpdateSessionRequest
            {
                SessionID = sessionId,
                MachineKey = _machineKey
            };

            return await SendRequestAsync<UpdateSessionRequest, UpdateSessionResponse>("vl3Update.ashx", request);
        }

        public async Task<VL3Result<DeactivateResponse>> DeactivateAsync()
        {
            // The session check comes before the token check, so with no session this returns a
            // 400 result even when no token was ever set.
            if (_sessionId <= 0)
            {
                return new VL3Result<DeactivateResponse>
                {
                    IsSuccess = false,
                    Error = new ErrorResponse { ErrorCode = 400, Message = "No active session to deactivate." }
                };
            }

            if (!_tokenSet)
            {
                throw new InvalidOperationException("JWT token is not set. Call SetToken() before activating.");
            }

            var request = new DeactivateRequest
            {
                SessionID = _sessionId,
                MachineKey = _machineKey
            };
            try
            {
                var deactivateResult = await SendRequestAsync<DeactivateRequest, DeactivateResponse>("vl3Deactivate.ashx", request);
                // The timer is stopped whatever the server answered, because SendRequestAsync
                // reports failures in the result instead of throwing.
                StopTimer();
                return deactivateResult;
            }
            catch (Exception e)
            {
                Log.Error(e, "[LicensingClient] Failed to deactivate session");
                var result = new VL3Result<DeactivateResponse> { IsSuccess = false };
                result.Error = new ErrorResponse() { ErrorCode = 500, Message = "Error: " + e.Message };
                StopTimer();
                return result;
            }
        }

        /// <summary>
        /// Encrypts and posts one request and turns every outcome into a VL3Result. Failures never
        /// throw out of this method: non-2xx statuses keep their code, unreadable bodies become 404
        /// or 500, network errors 503, timeouts 408, anything else 500. A successful activation
        /// response also starts the session and the heartbeat as a side effect.
        /// </summary>
        private async Task<VL3Result<TResponse>> SendRequestAsync<TRequest, TResponse>(string endpoint, TRequest request)
            where TResponse : class
        {
            var result = new VL3Result<TResponse>();

            try
            {
                // The AES key generated for this request is kept so the response, encrypted with
                // the same key, can be decrypted below.
                var encryptedRequest = LicensingEncryption.CreateEncryptedRequest(request, out var sessionKey);
                var json = JsonSerializer.Serialize(encryptedRequest);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var url = $"{_baseUrl}/{endpoint}";
                Log.Debug(
                    "[LicensingClient] Posting encrypted licensing request. Endpoint={Endpoint} Host={Host}",
                    endpoint,
                    GetActivationHost());

                var response = await _httpClient.PostAsync(url, content);

                var responseContent = await response.Content.ReadAsStringAsync();

                // The HTTP status becomes the ErrorCode as is; e.g. a 502 yields ErrorCode 502,
                // which ActivateAsync treats as an offline case because it is at least 500.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning(
                        "[LicensingClient] Licensing endpoint returned HTTP {StatusCode}. Endpoint={Endpoint} Reason={Reason}",
                        (int)response.StatusCode,
                        endpoint,
                        response.ReasonPhrase);

                    result.IsSuccess = false;
                    result.Error = new ErrorResponse
                    {
                        ErrorCode = (int)response.StatusCode,
                        Message = $"Server returned {(int)response.StatusCode}: {response.ReasonPhrase}"
                    };
                    return result;
                }

                // A body that is not valid JSON is reported as 404, which ActivateAsync treats as
                // a real failure and does not cover with the cached license.
                EncryptedResponse? encryptedResponse;
                try
                {
                    encryptedResponse = JsonSerializer.Deserialize<EncryptedResponse>(responseContent);
                }
                catch (Exception ex) when (ex is JsonException || ex is NotSupportedException)
                {
                    Log.Warning(
                        ex,
                        "[LicensingClient] Licensing endpoint returned an invalid encrypted response. Endpoint={Endpoint} ResponseLength={ResponseLength}",
                        endpoint,
                        responseContent.Length);

                    result.IsSuccess = false;
                    result.Error = new ErrorResponse
                    {
                        ErrorCode = 404,
                        Message = "Invalid response from server. Endpoint not reachable."
                    };
                    return result;
                }

                // Reached when the body deserializes to null, such as the literal JSON null.
                if (encryptedResponse == null)
                {
                    Log.Warning(
                        "[LicensingClient] Licensing endpoint returned an empty encrypted response. Endpoint={Endpoint}",
                        endpoint);

                    result.IsSuccess = false;
                    result.Error = new ErrorResponse { ErrorCode = 500, Message = "Invalid response from server" };
                    return result;
                }

                // A success flagged as unencrypted is refused because DecryptResponse checks the
                // signature only on encrypted responses, so this keeps every accepted success
                // signature-checked.
                if (encryptedResponse.Success && !encryptedResponse.IsEncrypted)
                {
                    Log.Warning(
                        "[LicensingClient] Licensing endpoint returned an unsigned success response. Endpoint={Endpoint}",
                        endpoint);

                    result.IsSuccess = false;
                    result.Error = new ErrorResponse { ErrorCode = 500, Message = "Invalid response from server" };
                    return result;
                }

                // DecryptResponse throws CryptographicException on a missing or bad signature;
                // that lands in the general catch below and becomes a 500 result.
                if (encryptedResponse.Success)
                {
                            result.IsSuccess = true;
                            result.Data = LicensingEncryption.DecryptResponse<TResponse>(encryptedResponse, sessionKey);
                    Log.Debug(
                        "[LicensingClient] Licensing response decrypted successfully. Endpoint={Endpoint}",
                        endpoint);

                    // Only activation responses set the session ID and start the heartbeat;
                    // StartTimer ignores the call if a timer already runs or the ID is not
                    // positive.
                    if (result.Data is ActivationResponse activationResponse)
                    {
                        _sessionId = activationResponse.SessionID;
                        StartTimer();
                    }
                }
                else
                {
                    // The failure payload goes through the same DecryptResponse, which parses it
                    // as plain JSON when it is not marked encrypted.
                    result.IsSuccess = false;
                    result.Error = LicensingEncryption.DecryptResponse<ErrorResponse>(encryptedResponse, sessionKey);
                    Log.Warning(
                        "[LicensingClient] Licensing response reported failure. Endpoint={Endpoint} ErrorCode={ErrorCode} Message={Message}",
                        endpoint,
                        result.Error?.ErrorCode,
                        result.Error?.Message);
                }
            }
            catch (HttpRequestException e)
            {
                // Connection and DNS failures map to 503, one of the codes ActivateAsync treats as
                // grounds for offline fallback.
                Log.Warning(
                    e,
                    "[LicensingClient] Network error calling licensing endpoint. Endpoint={Endpoint} Host={Host}",
                    endpoint,
                    GetActivationHost());

                result.IsSuccess = false;
                result.Error = new ErrorResponse
                {
                    ErrorCode = 503,
                    Message = "Network error: " + e.Message
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals its 30-second timeout as TaskCanceledException; it is mapped
                // to 408, also an offline-fallback code.
                Log.Warning(
                    "[LicensingClient] Licensing request timed out after {TimeoutSeconds} seconds. Endpoint={Endpoint} Host={Host}",
                    _httpClient.Timeout.TotalSeconds,
                    endpoint,
                    GetActivationHost());

                result.IsSuccess = false;
                result.Error = new ErrorResponse
                {
                    ErrorCode = 408,
                    Message = "Request timeout"
                };
            }
            catch (Exception e)
            {
                // Anything else, including signature or decryption failures and malformed base64,
                // ends up as a 500 result.
                Log.Error(
                    e,
                    "[LicensingClient] Unexpected licensing client error. Endpoint={Endpoint} Host={Host}",
                    endpoint,
                    GetActivationHost());

                result.IsSuccess = false;
                result.Error = new ErrorResponse
                {
                    ErrorCode = 500,
                    Message = "Error: " + e.Message
                };
            }

            return result;
        }

        /// <summary>
        /// The timer's first tick comes ten minutes after activation and then every ten minutes;
        /// repeated activations do not add a second timer while one exists.
        /// </summary>
        private void StartTimer()
        {
            lock (_timerLock)
            {
                if (_heartbeatTimer != null || _sessionId <= 0)
                {
                    // Already running, or no session to keep alive.
                    return;
                }
                var dueTime = TimeSpan.FromMinutes(10);
                _heartbeatTimer = new Timer(OnHeartbeatTimerTick, null, dueTime, dueTime);
                Log.Debug("[LicensingClient] Heartbeat timer started");
            }
        }

        /// <summary>
        /// Both dates are stamped with the current UTC time. Failures are only logged, so an online
        /// activation still succeeds when the cache cannot be written.
        /// </summary>
        private void SaveOfflineState(ActivationResponse activation)
        {
            try
            {
                var state = new OfflineState
                {
                    Activation = activation,
                    MachineKey = _machineKey,
                    LastOnlineDate = DateTime.UtcNow,
                    ActivationDate = DateTime.UtcNow,
                };

                // Protected with DPAPI in CurrentUser scope, so only the same Windows user can
                // read the file back.
                var encryptedData = LicensingEncryption.EncryptObjectToBytes(state);
                File.WriteAllBytes(_offlineStateFile, encryptedData);
                Log.Debug("[LicensingClient] Offline license state saved");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LicensingClient] Failed to save encrypted offline license state");
            }
        }

        /// <summary>
        /// Returns null for every unusable case: no file, data that will not unprotect, invalid
        /// JSON, or state saved under a different machine key; each case is logged.
        /// </summary>
        private OfflineState? LoadOfflineState()
        {
            try
            {
                if (!File.Exists(_offlineStateFile))
                {
                    Log.Debug("[LicensingClient] No offline license state file found");
                    return null;
                }

                var encryptedData = File.ReadAllBytes(_offlineStateFile);
                var state = LicensingEncryption.DecryptObjectFromBytes<OfflineState>(encryptedData);

                // A file copied from another machine decrypts only for the same user, and even
                // then is rejected here because its stored key differs.
                if (state != null && state.MachineKey == _machineKey)
                {
                    return state;
                }

                Log.Warning("[LicensingClient] Offline license state was ignored because it is missing or belongs to a different machine");
            }
            catch (CryptographicException ex)
            {
                Log.Warning(ex, "[LicensingClient] Offline license state could not be decrypted");
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "[LicensingClient] Offline license state contained invalid JSON");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LicensingClient] Failed to load offline license state");
            }

            return null;
        }

        /// <summary>
        /// Grants activation from the cached state if it exists and the grace period has not run
        /// out; both failure results use code 503.
        /// </summary>
        private VL3Result<ActivationResponse> TryOfflineActivation()
        {
            var result = new VL3Result<ActivationResponse>();

            var state = LoadOfflineState();
            if (state == null || state.Activation == null)
            {
                Log.Debug("[LicensingClient] Offline activation unavailable because no valid offline license state exists");
                result.IsSuccess = false;
                result.Error = new ErrorResponse
                {
                    ErrorCode = 503,
                    Message = "No network connection and no offline license available.",
                };
                return result;
            }

            // The cast truncates toward zero, e.g. last online 4.9 days ago gives daysOffline 4
            // and daysRemaining 1, so it is accepted; at 5.0 days daysRemaining is 0 and it is
            // rejected.
            var daysOffline = (int)(DateTime.UtcNow - state.LastOnlineDate).TotalDays;
            var daysRemaining = OfflineGracePeriodDays - daysOffline;

            if (daysRemaining <= 0)
            {
                Log.Warning(
                    "[LicensingClient] Offline activation rejected because grace period expired. DaysOffline={DaysOffline} GracePeriodDays={GracePeriodDays}",
                    daysOffline,
                    OfflineGracePeriodDays);

                result.IsSuccess = false;
                result.Error = new ErrorResponse
                {
                    ErrorCode = 503,
                    Message = "Offline grace period expired. Please connect to the internet to reactivate.",
                };
                return result;
            }

            result.IsSuccess = true;
            result.Data = state.Activation;
            result.Data.WarningMessage = $"Offline mode: {daysRemaining} day(s) remaining. Connect to the internet to update license.";
            Log.Information(
                "[LicensingClient] Offline activation accepted. DaysRemaining={DaysRemaining}",
                daysRemaining);
            return result;
        }

        /// <summary>
        /// After this, offline fallback finds no file and fails with 503 until the next online
        /// activation writes a new one.
        /// </summary>
        public void ClearOfflineState()
        {
            try
            {
                if (File.Exists(_offlineStateFile))
                {
                    File.Delete(_offlineStateFile);
                    Log.Debug("[LicensingClient] Offline license state cleared");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LicensingClient] Failed to clear offline license state");
            }
        }

        /// <summary>
        /// Probe used only to pick the activation error message. It runs on the shared 5-second
        /// client and reads headers only, so the body is not downloaded.
        /// </summary>
        private async Task<bool> CheckInternetConnectivityAsync()
        {
            // Hard-coded reference URL so the check still works when the licensing endpoint is
            // unreachable but the user does still have internet.
            const string ConnectivityTestUrl = "https://www.msftconnecttest.com/connecttest.txt";

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, ConnectivityTestUrl);
                using var response = await _connectivityClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead);
                // Treat 2xx as "internet reachable".
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                // Any exception, including the 5-second timeout, counts as no internet.
                Log.Debug(e, "[LicensingClient] Internet connectivity probe failed");
                return false;
            }
        }

        /// <summary>
        /// Hashes the comma-joined motherboard serials and processor IDs with SHA-1 into 40
        /// lowercase hex characters. If WMI throws, the plain machine name is used instead, which
        /// changes the key and so invalidates any cached offline state.
        /// </summary>
        private string GetMachineKey()
        {
            try
            {
                var motherboardSerial = QueryWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
                var processorId = QueryWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

                var combined = motherboardSerial + "," + processorId;
                var bytes = Encoding.UTF8.GetBytes(combined);

                using (var sha1 = SHA1.Create())
                {
                    var hash = sha1.ComputeHash(bytes);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[LicensingClient] Failed to build hardware machine key; falling back to machine name");
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Values are sorted so the order in which WMI returns several objects does not change the
        /// key; non-string properties are skipped, and each result object is disposed even when
        /// reading it throws.
        /// </summary>
        private static string QueryWmiValue(string query, string propertyName)
        {
            var values = new List<string>();
            using (var searcher = new ManagementObjectSearcher(query))
            using (var results = searcher.Get())
            {
                foreach (var obj in results)
                {
                    try
                    {
                        if (obj[propertyName] is string s)
                        {
                            values.Add(s);
                        }
                    }
                    finally
                    {
                        obj.Dispose();
                    }
                }
            }

            values.Sort();
            return values.Count > 0 ? string.Join(",", values) : string.Empty;
        }

        /// <summary>
        /// Used only for log messages; a base URL that does not parse as an absolute URI logs as
        /// "unknown".
        /// </summary>
        private string GetActivationHost()
        {
            try
            {
                return new Uri(_baseUrl).Host;
            }
            catch
            {
                return "unknown";
            }
        }

        private void OnHeartbeatTimerTick(object? state)
        {
            // Fire-and-forget heartbeat. The Timer keeps ticking regardless.
            // RunHeartbeatUpdateAsync's catch logs faults internally; the discard
            // silences CS4014 without losing diagnostics.
            _ = RunHeartbeatUpdateAsync();
        }

        /// <summary>
        /// Works when no timer exists: the null-conditional dispose does nothing and only the log
        /// line runs.
        /// </summary>
        private void StopTimer()
        {
            lock (_timerLock)
            {
                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;
                Log.Debug("[LicensingClient] Heartbeat timer stopped");
            }
        }

        /// <summary>
        /// Only exceptions reach the catch, such as the missing-token InvalidOperationException;
        /// failures reported inside the returned result are not examined here.
        /// </summary>
        internal async Task RunHeartbeatUpdateAsync()
        {
            if (_sessionId <= 0)
            {
                return;
            }
            try
            {
                await UpdateSessionAsync(_sessionId);
                Log.Debug("[LicensingClient] Heartbeat successful");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to update session during heartbeat");
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated Dispose calls do nothing. The static connectivity
        /// client is shared by all instances and is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    StopTimer();
                    _httpClient?.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
