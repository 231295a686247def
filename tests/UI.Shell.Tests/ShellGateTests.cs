using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Services;
using UI.VisualLighting.Shell;
using Warp.BridgeCore.Models;

namespace UI.Shell.Tests;

/// <summary>
/// The licence the bridge reports, applied through the account service, gives the shell's gate,
/// its title badges and the pages the navigator lets the user reach.
/// </summary>
/// <remarks>
/// One shell for the whole run: the shell subscribes to the WPF-UI theme manager's static event,
/// and a second subscriber would need WPF's PresentationCore, which this test host does not load.
/// </remarks>
public sealed class ShellGateTests : IDisposable
{
    private readonly string _settingsDir = Directory.CreateTempSubdirectory("ui-part2-shell-").FullName;

    [Fact]
    public void Licence_states_from_the_bridge_set_the_gate_the_badges_and_the_reachable_pages()
    {
        var appearance = new AppearanceService(Path.Combine(_settingsDir, "settings.json"));
        var account = new AccountService(new BridgeManagerService(NullLogger.Instance), appearance,
            NullLogger<AccountService>.Instance, new LicensingService());
        var shell = new MainWindowViewModel(appearance, account, new LicenseCardViewModel(account, appearance));
        shell.ShowProjectPage = true;
        var navigator = new ShellNavigator(shell, new Dictionary<ShellPage, Func<object>>
        {
            [ShellPage.Project] = () => "project",
            [ShellPage.Account] = () => "account",
            [ShellPage.Settings] = () => "settings",
        });

        // Signed out: Project stays shut; Settings stays open.
        Assert.False(navigator.Navigate(ShellPage.Project));
        Assert.True(navigator.Navigate(ShellPage.Settings));

        // A trial with days left opens the pages and shows its days in the trial bubble.
        account.ApplyBridgeLicenseResult(new WarpLicenseResult
        {
            Status = LicenseStatus.Trial, IsSuccess = true, LicenseStatusRaw = "trial",
            NotificationMessage = "Your trial ends in 12 days."
        }, authWasInteractive: true);
        Assert.False(account.IsLicenseBlocked);
        Assert.True(shell.AreSignedInNavPagesEnabled);
        Assert.True(shell.ShowTitleBarTrialBubble);
        Assert.Equal("12", shell.LicenseDaysDisplay);
        Assert.False(shell.ShowTitleBarExpiredBubble);
        Assert.True(navigator.Navigate(ShellPage.Project));

        // The trial expires while Project is shown: signed in but blocked, and the shell moves to
        // Account (where the badges hide).
        account.ApplyBridgeLicenseResult(new WarpLicenseResult { Status = LicenseStatus.TrialExpired, LicenseStatusRaw = "trial" },
            authWasInteractive: false);
        Assert.True(account.IsSignedIn);
        Assert.True(account.IsLicenseBlocked);
        Assert.True(shell.IsLicenseExpiredGateActive);
        Assert.False(shell.AreSignedInNavPagesEnabled);
        Assert.Equal(ShellPage.Account, navigator.CurrentPage);
        Assert.False(shell.ShowTitleBarBadge);
        Assert.False(navigator.Navigate(ShellPage.Project));

        // Elsewhere the expired bubble names the reason.
        Assert.True(navigator.Navigate(ShellPage.Settings));
        Assert.True(shell.ShowTitleBarExpiredBubble);
        Assert.Equal("Trial Expired", shell.ExpiredBubbleText);

        // Seats used up block a full licence with their own text.
        account.ApplyBridgeLicenseResult(new WarpLicenseResult { Status = LicenseStatus.SeatLimitExceeded, LicenseStatusRaw = "full" },
            authWasInteractive: true);
        Assert.True(shell.IsLicenseExpiredGateActive);
        Assert.Equal("No Seats Available", shell.ExpiredBubbleText);

        // A refusal that is no licence at all signs the user out.
        account.ApplyBridgeLicenseResult(new WarpLicenseResult { Status = LicenseStatus.Unauthorized }, authWasInteractive: true);
        Assert.False(account.IsSignedIn);
        Assert.False(account.License.HasResult);
        Assert.False(shell.AreSignedInNavPagesEnabled);
    }

    [Fact]
    public async Task A_sign_in_whose_bridge_cannot_start_leaves_the_user_signed_out_with_an_error()
    {
        // The add-in starts the bridge through Turbolift's ProcessStarter, which finds it only in
        // an installation; here there is none, so the start fails and the sign-in reports it.
        // (In this test host the sign-in fails even earlier: UIThread.GetBridgeCallbackDispatcher
        // needs WPF's WindowsBase, which is not loaded here; the same error path reports it.)
        var appearance = new AppearanceService(Path.Combine(_settingsDir, "settings.json"));
        var account = new AccountService(new BridgeManagerService(NullLogger.Instance), appearance,
            NullLogger<AccountService>.Instance, new LicensingService());

        await account.LogInAsync();

        Assert.False(account.IsSignedIn);
        Assert.False(account.IsLoggingIn);
        Assert.True(account.HasAuthError);
        Assert.False(account.License.HasResult);
        Assert.False(account.IsLicenseBlocked);
    }

    [Fact]
    public async Task The_bridge_of_018_started_as_the_sign_in_starts_it_ends_at_its_refusal()
    {
        // The setting points the add-in at the built bridge (run with dotnet). It is started with what
        // AccountService.LogInAsync passes (debug 0, sign-in) and its pipe connected; the unsigned build
        // is refused by the bridge's process check (exit 1), and the licence request is answered with a
        // refusal (when the bridge ends before it answers, the request ends with that exit: try again).
        var bridgeDll = typeof(ShellGateTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "WarpBridgeDll").Value!;
        var bridgeService = new BridgeManagerService(NullLogger.Instance);
        BridgeManager bridge;
        Exception? refusal;
        WarpLicenseResult? answer = null;
        Environment.SetEnvironmentVariable(BridgeProcessStarter.BridgePathVariable, bridgeDll);
        try
        {
            // Another test run's bridge may hold the single instance (exit -1, 255 on Unix): try again.
            var attempts = 0;
            do
            {
                if (attempts > 0) await Task.Delay(1000);
                bridgeService.ValidateInstallation();
                bridge = bridgeService.EnsureBridgeManager(showConsole: false, BridgeCallbackDispatcher.Inline,
                    debugMode: false, startupMode: BridgeStartupMode.SignIn);
                refusal = await Record.ExceptionAsync(async () => answer = await bridge.GetLicenseAsync(
                    Turbolift.Utilities.InstallerVersion().ToString()).WaitAsync(TimeSpan.FromSeconds(40)));
                for (var i = 0; i < 100 && bridge.OwnedBridgeExitCode is null; i++) await Task.Delay(100);
                bridgeService.CloseBridgeManager();
            } while (((bridge.OwnedBridgeExitCode & 0xFF) == 0xFF || refusal is BridgeConnectionLostException) && ++attempts < 20);
        }
        finally
        {
            Environment.SetEnvironmentVariable(BridgeProcessStarter.BridgePathVariable, null);
        }

        Assert.Null(refusal);
        Assert.False(answer!.IsSuccess);
        Assert.Equal(1, bridge.OwnedBridgeExitCode);
    }

    public void Dispose() => Directory.Delete(_settingsDir, recursive: true);
}
