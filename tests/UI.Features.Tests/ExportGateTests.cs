/*
 * Checks the export page's gating rules. ExportLicenseGatePolicy decides launch refusal and the
 * trial banner. ExportPageLoadGate ties settings loads to a window generation.
 * ExportStatusNoticeResolver picks which notice takes the banner when several causes apply.
 */
using UI.TalvoTo.Features.Export.Application;
using Xunit;

namespace UI.Features.Tests;

public class ExportGateTests
{
    [Fact]
    public void Unsupported_file_version_shuts_the_launch()
    {
        Assert.True(ExportLicenseGatePolicy.IsUnsupportedFileVersionGate(isVisualFileVersionSupported: false));
    }

    [Fact]
    public void Trial_banner_yields_to_the_welcome_gate_and_to_an_empty_message()
    {
        // The arguments are requiresWelcomeGate, isActiveTrial and the message. The first two
        // cases differ only in requiresWelcomeGate.
        Assert.True(ExportLicenseGatePolicy.ShowTrialBanner(false, isActiveTrial: true, "Trial ends soon"));
        Assert.False(ExportLicenseGatePolicy.ShowTrialBanner(requiresWelcomeGate: true, true, "Trial ends soon"));
        // Passing the message built from two nulls hides the banner, even for an active trial.
        Assert.False(ExportLicenseGatePolicy.ShowTrialBanner(false, true, ExportLicenseGatePolicy.TrialBannerMessage(null, null)));
    }

    [Fact]
    public void Trial_banner_counts_the_days_left()
    {
        Assert.Equal("Your trial will expire in 3 day(s).", ExportLicenseGatePolicy.TrialBannerPrimaryMessage(3));
        Assert.Equal("Your trial will expire soon.", ExportLicenseGatePolicy.TrialBannerPrimaryMessage(null));
    }

    [Fact]
    public void Settings_load_from_an_abandoned_window_is_refused_and_repeat_requests_fold_into_one_reload()
    {
        var gate = new ExportPageLoadGate();
        // The captured generation ties a load to the window that asked for it.
        var first = gate.CaptureGeneration();
        Assert.True(gate.TryBeginSettingsLoad(first));
        // A request made while a load is running is refused. CompleteSettingsLoad then reports
        // ShouldReload, so the caller runs one more load.
        Assert.False(gate.TryBeginSettingsLoad(first));           // folded into a follow-up reload
        var done = gate.CompleteSettingsLoad(first);
        Assert.True(done.WasOwner);
        Assert.True(done.ShouldReload);

        // Once abandoned, the generation is no longer current, and no load can start with it.
        Assert.True(gate.Abandon(first));
        Assert.False(gate.IsCurrent(first));
        Assert.False(gate.TryBeginSettingsLoad(first));
    }
}

public class ExportStatusNoticeTests
{
    [Fact]
    public void Licence_verification_failure_shows_as_the_export_banner_below_closed_project_and_file_version()
    {
        var licence = UI.VisualLighting.Features.Export.Application.ExportStatusNoticeResolver.Resolve(
            true, VisualRevitAddin.Core.Visual.UIState.AuthErrorConnection, true, "Seat limit reached.", null);
        // The first Resolve argument marks the project as open. With it open and only the licence
        // message set, the licence notice wins, and its text ends with the message given.
        Assert.Equal("License Verification Failed", licence!.Title);
        Assert.EndsWith("Seat limit reached.", licence.Message);

        var closed = UI.VisualLighting.Features.Export.Application.ExportStatusNoticeResolver.Resolve(
            false, VisualRevitAddin.Core.Visual.UIState.AuthErrorConnection, true, null, null, unsupportedVisualFileVersion: "9.1");
        // With the project closed, this notice outranks both the unsupported file version and the
        // licence failure.
        Assert.Equal("Revit Project Closed", closed!.Title);

        var version = UI.VisualLighting.Features.Export.Application.ExportStatusNoticeResolver.Resolve(
            true, VisualRevitAddin.Core.Visual.UIState.AuthErrorConnection, true, null, null, unsupportedVisualFileVersion: "9.1");
        // With the project open and the file version unsupported, the licence failure no longer
        // takes the banner.
        Assert.NotEqual("License Verification Failed", version!.Title);
    }
}
