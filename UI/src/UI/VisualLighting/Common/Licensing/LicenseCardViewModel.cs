using System.ComponentModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Common.Licensing;

/// <summary>
/// The licence card shared by the shell, the Account page and the Export page: whether a full
/// licence is close to its end, where to buy or renew, and the card's accent brushes.
/// </summary>
public sealed class LicenseCardViewModel : ObservableObject
{
    /// <summary>A full licence with this many days or fewer left counts as expiring soon.</summary>
    public const int ExpiringSoonDays = 30;

    private const string PurchaseUri = "https://www.product.example/links/linkRedirect.aspx?linkid=3005";
    private const string AccountUri = "https://www.product.example/links/linkRedirect.aspx?linkid=3006";

    private readonly AccountService _accountService;
    private readonly IAppearanceService _appearanceService;

    public LicenseCardViewModel(AccountService accountService, IAppearanceService appearanceService)
    {
        _accountService = accountService;
        _appearanceService = appearanceService;
        _accountService.PropertyChanged += OnAccountServicePropertyChanged;
    }

    /// <summary>
    /// Only an active full licence expires "soon"; a trial shows its own countdown.
    /// </summary>
    public bool IsLicenseExpiringSoon =>
        _accountService.License.IsActiveFull &&
        _accountService.License.LicenseDaysRemaining is { } days && days <= ExpiringSoonDays;

    /// <summary>With every seat in use, buying does not help: the account page manages sessions.</summary>
    public string OfferUri => _accountService.IsSeatLimitExceeded ? AccountUri : PurchaseUri;

    public SolidColorBrush AccentBrush => AccentBrushHelper.MakeSolid(AccentColors.ToColor(_appearanceService.CurrentAccentColor));

    public SolidColorBrush AccentBadgeBrush => AccentBrushHelper.MakeBadgeBrush(AccentColors.ToColor(_appearanceService.CurrentAccentColor));

    /// <summary>Re-reads the accent brushes after the accent colour changed.</summary>
    public void RefreshBrushes()
    {
        OnPropertyChanged(nameof(AccentBrush));
        OnPropertyChanged(nameof(AccentBadgeBrush));
    }

    private void OnAccountServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(AccountService.License))
        {
            OnPropertyChanged(nameof(IsLicenseExpiringSoon));
            OnPropertyChanged(nameof(OfferUri));
        }
    }
}
