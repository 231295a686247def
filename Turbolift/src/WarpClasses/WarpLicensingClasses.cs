/*
 * Defines protobuf-net message contracts for two exchanges: a license check, made of
 * WarpLicenseRequest and WarpLicenseResult, and a session release, made of WarpSessionRequest and
 * WarpSessionResult. Each ProtoMember number is that field's wire tag, so changing one breaks
 * reading messages written before.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Request class for license validation
    /// </summary>
    [ProtoContract]
    public class WarpLicenseRequest
    {
        /// <summary>
        /// Defaults to an empty string, so a freshly built request carries no null here.
        /// </summary>
        [ProtoMember(1)]
        public string AppVersion { get; set; } = string.Empty;

        [ProtoMember(2)]
        public bool ForceRefresh { get; set; } = false;
    }

    /// <summary>
    /// Result class for license validation - contains comprehensive license information
    /// </summary>
    [ProtoContract]
    public class WarpLicenseResult
    {
        [ProtoMember(1)]
        public LicenseStatus Status { get; set; }

        [ProtoMember(2)]
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Nullable strings stay null when their field is absent from a received message, so
        /// readers must check for null before use.
        /// </summary>
        [ProtoMember(3)]
        public string? Message { get; set; }

        [ProtoMember(4)]
        public int ErrorCode { get; set; }

        [ProtoMember(5)]
        public bool IsOffline { get; set; }

        [ProtoMember(6)]
        public string? Uid { get; set; }

        /// <summary>
        /// Same int type as WarpSessionRequest.SessionId.
        /// </summary>
        [ProtoMember(7)]
        public int SessionId { get; set; }

        [ProtoMember(8)]
        public string? Email { get; set; }

        [ProtoMember(9)]
        public string? Name { get; set; }

        [ProtoMember(10)]
        public string? Company { get; set; }

        [ProtoMember(11)]
        public string? LicenseNumber { get; set; }

        /// <summary>
        /// Holds the status as a plain string beside the typed Status at tag 1; nothing here keeps
        /// the two in step.
        /// </summary>
        [ProtoMember(12)]
        public string? LicenseStatusRaw { get; set; }

        [ProtoMember(13)]
        public string? NotificationMessage { get; set; }

        [ProtoMember(14)]
        public string? WarningMessage { get; set; }

        [ProtoMember(15)]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// No range is enforced on this count.
        /// </summary>
        [ProtoMember(16)]
        public int TrialDaysRemaining { get; set; }

        /// <summary>
        /// Visual ID for the specified Turbolift version
        /// </summary>
        [ProtoMember(17)]
        public int? VisualID { get; set; }
    }

    /// <summary>
    /// Session release request class
    /// </summary>
    [ProtoContract]
    public class WarpSessionRequest
    {
        [ProtoMember(1)]
        public int SessionId { get; set; }
    }

    /// <summary>
    /// Session release result class
    /// </summary>
    [ProtoContract]
    public class WarpSessionResult
    {
        [ProtoMember(1)]
        public bool IsSuccess { get; set; }

        /// <summary>
        /// StatusCode is a string, while ErrorCode at tag 4 is an int.
        /// </summary>
        [ProtoMember(2)]
        public string? StatusCode { get; set; }

        [ProtoMember(3)]
        public string? Message { get; set; }

        [ProtoMember(4)]
        public int ErrorCode { get; set; }
    }
}
