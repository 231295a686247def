// The licence server's activation answer as the add-in holds it (the bridge relays it as a
// Turbolift WarpLicenseResult). Namespace as LicenseState imports it.
namespace VisualRevitAddin.Core.Visual.Licensing.LicensingModels
{
    public class ActivationResponse
    {
        public string? UID { get; set; }
        public int SessionID { get; set; }
        public int VisualID { get; set; }
        public string? Email { get; set; }
        public string? Name { get; set; }
        public string? Company { get; set; }
        public string? LicenseNumber { get; set; }

        /// <summary>The server's licence status word: "trial", "full" or "invalid".</summary>
        public string? Status { get; set; }
        public string? NotificationMessage { get; set; }
        public string? WarningMessage { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
