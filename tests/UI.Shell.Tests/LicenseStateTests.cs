using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Licensing;

namespace UI.Shell.Tests;

/// <summary>
/// The licence the bridge reports becomes the add-in's licence state; these are the facts the
/// shell's gate and badges read.
/// </summary>
public class LicenseStateTests
{
    private static LicenseState Apply(WarpLicenseResult result)
    {
        var licensing = new LicensingService();
        licensing.ApplyLicenseResult(result);
        return licensing.State;
    }

    [Fact]
    public void An_expired_licence_is_an_expired_activation_without_a_valid_licence()
    {
        var state = Apply(new WarpLicenseResult
        {
            Status = LicenseStatus.Expired,
            LicenseStatusRaw = "full",
            Name = "A User",
            ErrorMessage = "Your license expired on 2026-01-31."
        });

        Assert.True(state.HasResult);
        Assert.True(state.IsLicenseExpired);
        Assert.True(state.IsExpiredActivation);
        Assert.False(state.HasActiveValidLicense);
        Assert.False(state.IsActiveFull);
        Assert.Equal("A User", state.Info!.Name);
    }

    [Fact]
    public void A_refused_result_without_a_status_word_grants_no_licence_kind()
    {
        var state = Apply(new WarpLicenseResult { Status = LicenseStatus.Unauthorized });

        Assert.Equal(LicenseKind.None, state.Kind);
        Assert.False(state.HasActiveValidLicense);
        Assert.False(state.IsExpiredActivation);
    }

    [Fact]
    public void An_expiry_date_in_the_message_counts_the_days_to_it_and_never_below_zero()
    {
        var soon = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
        var future = Apply(new WarpLicenseResult
        {
            Status = LicenseStatus.Active, IsSuccess = true, LicenseStatusRaw = "full",
            NotificationMessage = $"Your license renews on {soon}."
        });
        var past = Apply(new WarpLicenseResult
        {
            Status = LicenseStatus.Active, IsSuccess = true, LicenseStatusRaw = "full",
            NotificationMessage = "Your license ended on 2020-01-01."
        });

        Assert.Equal(3, future.LicenseDaysRemaining);
        Assert.Equal(0, past.LicenseDaysRemaining);
    }
}
