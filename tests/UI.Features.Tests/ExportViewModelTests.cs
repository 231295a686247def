using AddinExample;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.ViewModels;
using VisualRevitAddin;
using Xunit;

namespace UI.Features.Tests;

/// <summary>
/// The export page's view model as the add-in's start makes it (the stand-in host starts the
/// add-in, opens the sample project, and the shell makes the view model); the licence comes in
/// as the bridge reports it, applied through the account service.
/// </summary>
/// <remarks>
/// One host and shell for the class: the shell's view model subscribes to the WPF-UI theme
/// manager's static event, and a second subscriber would need WPF's PresentationCore, which this
/// test host does not load.
/// </remarks>
public sealed class ExportViewModelTests(ExportViewModelTests.StartedAddin addin) : IClassFixture<ExportViewModelTests.StartedAddin>
{
    public sealed class StartedAddin : IDisposable
    {
        private readonly StandInHost _host = new();

        public StartedAddin()
        {
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, _host.Start());
            Sample = _host.CreateSampleProject();
            _host.Open(Sample.Document);
            Shell = Host.GetService<AddinShell>();
        }

        public SampleProject Sample { get; }
        public AddinShell Shell { get; }

        public void Dispose() => _host.Stop();
    }

    /// <summary>A project open, the launch card up and an export view picked: only the licence decides.</summary>
    private ExportViewModel ReadyToLaunch()
    {
        var viewModel = addin.Shell.ExportViewModel;
        viewModel.IsRevitProjectAvailable = true;
        viewModel.IsVisualLauncher = true;
        viewModel.IsLaunchInProgress = false;
        viewModel.SelectedView = new ViewItem(addin.Sample.View.Name, addin.Sample.View.Id.Value);
        return viewModel;
    }

    [Fact]
    public async Task Export_is_refused_while_the_licence_gate_is_shut()
    {
        var viewModel = ReadyToLaunch();
        var account = addin.Shell.Account;
        account.ApplyBridgeLicenseResult(new WarpLicenseResult
        {
            Status = LicenseStatus.Trial, IsSuccess = true, LicenseStatusRaw = "trial",
            NotificationMessage = "Your trial ends in 12 days."
        }, authWasInteractive: true);
        account.ApplyBridgeLicenseResult(new WarpLicenseResult { Status = LicenseStatus.TrialExpired, LicenseStatusRaw = "trial" },
            authWasInteractive: false);

        Assert.True(viewModel.IsLicenseGate);
        Assert.True(viewModel.IsExpiredOrWelcomeGate);
        Assert.False(viewModel.LaunchVisualFromCardCommand.CanExecute(null));
        viewModel.ShowSignInSuccessInfoBar = true;
        await viewModel.LaunchStudioCommand.ExecuteAsync(null);
        await viewModel.LaunchVisualFromCardCommand.ExecuteAsync(null);
        Assert.True(viewModel.ShowSignInSuccessInfoBar);      // a granted launch hides it
        Assert.False(viewModel.IsLaunchInProgress);
        Assert.Null(viewModel.BridgeManager);
    }

    [Fact]
    public async Task A_launch_superseded_while_it_waits_on_cleanup_ends_quietly()
    {
        var viewModel = ReadyToLaunch();
        viewModel.TearDownForWindowClose();      // its view restore waits for the host's next idle tick
        var first = viewModel.LaunchAsync();
        var second = viewModel.LaunchAsync();

        await first;
        for (int i = 0; i < 200 && !second.IsCompleted; i++, await Task.Delay(10))
            Nice3point.Revit.Toolkit.Context.UiApplication.RaiseIdling();
        await second;
        Assert.NotEqual(VisualRevitAddin.Core.Visual.UIState.Initializing, viewModel.CurrentState);
    }

    [Fact]
    public void Guided_card_stands_in_for_the_preparation_section_until_the_walkthrough_is_done()
    {
        var viewModel = ReadyToLaunch();
        viewModel.CurrentState = VisualRevitAddin.Core.Visual.UIState.Reset;

        Assert.True(viewModel.ShowGuidedExportPreparationCard);
        Assert.False(viewModel.ShowExportPreparationSection);
        Assert.True(viewModel.IsGuidedExportActionEnabled);
        viewModel.IsLaunchInProgress = true;
        Assert.False(viewModel.IsGuidedExportActionEnabled);

        viewModel.CompleteGuidedExportWalkthrough();
        Assert.False(viewModel.ShowGuidedExportPreparationCard);
        Assert.True(viewModel.ShowExportPreparationSection);
    }
}
