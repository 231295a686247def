/*
 * Groups the licensing service's request and response shapes under one static class, so callers
 * can import them all with using static, as AzureClient does. VL3Result<T> wraps each call's
 * outcome: Data on success, Error with a numeric code and message otherwise. AzureClient copies
 * Data fields into its own result and falls back to Error.Message when Data has no ErrorMessage.
 */
namespace WarpBridge.Licensing
{
    static class LicensingModels
    {
        public class ActivationRequest
        {
            public required string Email { get; set; }
            public required string MachineKey { get; set; }
            public required string AppVersion { get; set; }
            public string? Authorization { get; set; }
        }

        public class ActivationResponse
        {
            public string? UID { get; set; }
            public int SessionID { get; set; }
            public int VisualID { get; set; }
            public string? Email { get; set; }
            public string? Name { get; set; }
            public string? Company { get; set; }
            public string? LicenseNumber { get; set; }
            /// <summary>
            /// ClassifyStatus trims and lowercases this value, mapping "full", "trial" and
            /// "invalid" to Licensed, Trial and Expired, and anything else to Unknown.
            /// </summary>
            public string? Status { get; set; }
            public string? NotificationMessage { get; set; }
            /// <summary>
            /// A value starting with "Offline mode", in any letter case, marks the mapped result as
            /// offline.
            /// </summary>
            public string? WarningMessage { get; set; }
            public string? ErrorMessage { get; set; }
        }

        public class UpdateSessionRequest
        {
            public int SessionID { get; set; }
            public required string MachineKey { get; set; }
        }

        public class UpdateSessionResponse
        {
            public string? StatusCode { get; set; }
            public string? Message { get; set; }
        }

        public class DeactivateRequest
        {
            public int SessionID { get; set; }
            public required string MachineKey { get; set; }
        }

        public class DeactivateResponse
        {
            /// <summary>
            /// MapSession copies StatusCode and Message, and uses Error.Message when Message is
            /// null.
            /// </summary>
            public string? StatusCode { get; set; }
            public string? Message { get; set; }
        }

        public class ErrorResponse
        {
            /// <summary>
            /// Read as 0 when Error is null; 408 or any code of 500 and up classifies as
            /// ServiceUnavailable, and 402 as Expired.
            /// </summary>
            public int ErrorCode { get; set; }
            public string? Message { get; set; }
        }

        public class EncryptedRequest
        {
            public string? EncryptedKey { get; set; }
            public string? Data { get; set; }
        }

        public class EncryptedResponse
        {
            public bool Success { get; set; }
            public string? Data { get; set; }
            public string? Signature { get; set; }
            public bool IsEncrypted { get; set; }
        }

        public class VL3Result<T>
        {
            public bool IsSuccess { get; set; }
            public T? Data { get; set; }
            public ErrorResponse? Error { get; set; }
        }

        public class OfflineState
        {
            public ActivationResponse? Activation { get; set; }
            public string? MachineKey { get; set; }
            public DateTime LastOnlineDate { get; set; }
            public DateTime ActivationDate { get; set; }
        }
    }
}
