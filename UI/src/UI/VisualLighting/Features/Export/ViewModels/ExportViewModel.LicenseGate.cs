using UI.TalvoTo.Features.Export.Application;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The export page's licence and file-version gates, read through <see cref="ExportLicenseGatePolicy"/>.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>Shut while the account's licence is blocked (expired, seat limit, no valid licence).</summary>
    public bool IsLicenseGate => _accountService.IsLicenseBlocked;

    public bool IsExpiredOrWelcomeGate =>
        ExportLicenseGatePolicy.IsExpiredOrWelcomeGate(RequiresWelcomeGate, IsLicenseGate);

    public bool IsUnsupportedFileVersionGate =>
        ExportLicenseGatePolicy.IsUnsupportedFileVersionGate(IsVersionSupported);

    public bool ShowTrialBanner =>
        ExportLicenseGatePolicy.ShowTrialBanner(RequiresWelcomeGate, _accountService.License.IsActiveTrial, TrialBannerMessage);

    public string TrialBannerMessage =>
        ExportLicenseGatePolicy.TrialBannerMessage(
            _accountService.License.Info?.NotificationMessage,
            _accountService.License.Info?.WarningMessage);

    public string TrialBannerPrimaryMessage =>
        ExportLicenseGatePolicy.TrialBannerPrimaryMessage(_accountService.License.LicenseDaysRemaining);

    public string TrialBannerSecondaryMessage => ExportLicenseGatePolicy.TrialBannerSecondaryMessage;
}
