using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Visual.Licensing.LicensingModels;

namespace UI.VisualLighting.Common.Licensing;

/// <summary>
/// Holds the licence state the bridge last reported. It only records what the bridge (and the
/// licence server behind it) decided; it grants nothing itself.
/// </summary>
public sealed partial class LicensingService : ObservableObject
{
    [ObservableProperty]
    private LicenseState _state = LicenseState.None;

    /// <summary>
    /// Records a bridge licence result. Null clears the licence.
    /// </summary>
    public void ApplyLicenseResult(WarpLicenseResult? result)
    {
        if (result is null)
        {
            ClearLicense();
            return;
        }

        State = FromResult(result);
    }

    public void ClearLicense() => State = LicenseState.None;

    /// <summary>
    /// The licence state a bridge result stands for: the server's answer as
    /// <see cref="ActivationResponse"/>, its kind, and the reasons it blocks (expired trial,
    /// expired licence, every seat in use).
    /// </summary>
    public static LicenseState ClassifyActivationFailure(WarpLicenseResult result) => FromResult(result);

    private static LicenseState FromResult(WarpLicenseResult result)
    {
        var info = new ActivationResponse
        {
            UID = result.Uid,
            SessionID = result.SessionId,
            VisualID = result.VisualID ?? 0,
            Email = result.Email,
            Name = result.Name,
            Company = result.Company,
            LicenseNumber = result.LicenseNumber,
            Status = result.LicenseStatusRaw,
            NotificationMessage = result.NotificationMessage,
            WarningMessage = result.WarningMessage,
            ErrorMessage = result.ErrorMessage
        };

        return new LicenseState
        {
            Info = info,
            Kind = KindOf(result),
            IsTrialExpired = result.Status == LicenseStatus.TrialExpired,
            IsLicenseExpired = result.Status == LicenseStatus.Expired,
            IsSeatLimitExceeded = result.Status == LicenseStatus.SeatLimitExceeded,
            IsOffline = result.IsOffline || result.Status == LicenseStatus.OfflineGrace,
            ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage) ? null : result.ErrorMessage,
            HasResult = true
        };
    }

    /// <summary>
    /// The server's status word decides ("trial", "full"); without one, the trial statuses give
    /// Trial and the other licensed statuses Full. Anything else is no licence.
    /// </summary>
    private static LicenseKind KindOf(WarpLicenseResult result)
    {
        var raw = result.LicenseStatusRaw?.Trim();
        if (string.Equals(raw, "trial", StringComparison.OrdinalIgnoreCase))
            return LicenseKind.Trial;
        if (string.Equals(raw, "full", StringComparison.OrdinalIgnoreCase))
            return LicenseKind.Full;
        if (!string.IsNullOrEmpty(raw))
            return LicenseKind.None;

        return result.Status switch
        {
            LicenseStatus.Trial or LicenseStatus.TrialExpired => LicenseKind.Trial,
            LicenseStatus.Active or LicenseStatus.Expired or LicenseStatus.SeatLimitExceeded
                or LicenseStatus.OfflineGrace or LicenseStatus.Grandfathered => LicenseKind.Full,
            _ => LicenseKind.None
        };
    }
}
