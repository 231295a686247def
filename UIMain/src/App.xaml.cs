/*
 * Boots the WPF application through Prism with a DryIoc container. OnStartup first handles a
 * console-only autosave probe and picks a feature set. It then lets Prism run RegisterTypes, which
 * builds the Serilog logger, persistence service, AppState, cloud state, user settings and hotkeys
 * and registers them. CreateShell follows and hooks the global exception handlers, then
 * OnInitialized resolves the event aggregator and subscribes cloud logging. AppState events are
 * relayed onto the event aggregator, and any raised before OnInitialized are dropped because the
 * aggregator field is still null. User settings live as indented JSON in local application data,
 * and shutdown ends the cloud session, saves settings, marks a clean exit and stops the
 * application.
 */
using DomainData.Arrangement;
using DomainData.Entity.Audit;
using DomainData.Project;
using DomainLogic;
using DomainLogic.Parsers.Warp;
using DomainLogic.Services;
using DomainLogic.WarpComms;
using Infrastructure.Persistance;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using ProductSelection;
using Serilog;
using Serilog.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UIDrawing;
using UIMain.ViewModels;
using UIMain.Views;
using UICore;
using UICore.CloudState;
using UICore.CommandTooltip;
using UICore.Events;
using UIToolbars;
using UIToolbars.SnapBar;

namespace UIMain;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : PrismApplication
{
    /// <summary>
    /// Assigned in RegisterTypes. Every use goes through a null-conditional call, so anything
    /// logged before that point is silently skipped.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger Logger;
    /// <summary>
    /// Created in RegisterTypes and registered as a singleton. The null checks elsewhere cover code
    /// paths that can run before it exists or after its creation failed.
    /// </summary>
    private AppState appState;
    /// <summary>
    /// Resolved only in OnInitialized, after the shell exists. AppState events raised earlier are
    /// not forwarded, which is why OnInitialized flushes the buffered autosave notification
    /// afterwards.
    /// </summary>
    private IEventAggregator eventAggregator;
    private ApplicationCloudState cloudState;
    /// <summary>
    /// One instance is shared. It is registered as a singleton and is the object SaveSettings
    /// writes, so edits other components make through the container are what get persisted.
    /// </summary>
    private UserAppSettings userAppSettings;
    /// <summary>
    /// Set in CreateShell. Until then WarningMsgBox and the autosave prompt fall back to a plain
    /// MessageBox.
    /// </summary>
    private Prism.Services.Dialogs.IDialogService dialogService;

    /// <summary>
    /// Known startup-flag tokens.
    /// </summary>
    private static readonly string[] KnownAutosaveFlags =
    {
        "/enableAutosaveRecovery",
        "/discardAutosave",
        "/forceAutosaveRestore",
    };

    /// <summary>
    /// Strips the autosave flags, case-insensitively, so positional indices don't shift. Example:
    /// ["app.exe", "/discardAutosave", "{guid}"] becomes ["app.exe", "{guid}"], putting the GUID at
    /// index 1 where RegisterTypes and OnStartup look for it.
    /// </summary>
    private static string[] GetPositionalArgs(string[] args)
    {
        return args.Where(a => !KnownAutosaveFlags.Any(
            f => string.Equals(a, f, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// Prism calls this after RegisterTypes. Exceptions thrown while registering types therefore
    /// never reach the two handlers attached here.
    /// </summary>
    protected override Window CreateShell()
    {
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        Dispatcher.UnhandledException += Dispatcher_UnhandledException;
        var shell = Container.Resolve<ShellWindow>();
 
        // The view model is resolved and assigned by hand, so the shell gets the container-built
        // instance with its injected singletons.
        shell.DataContext = Container.Resolve<ShellViewModel>();
 
        dialogService = Container.Resolve<Prism.Services.Dialogs.IDialogService>();
 
        // AppState can be null if RegisterTypes did not get far enough. Tooltips are then left
        // unpopulated rather than failing shell creation.
        if (appState != null)
        {
            CommandTooltipService.Populate(appState!.GetCommandInfos());
        }
        Logger?.LogInformation("Created application shell.");
 
        return shell;
    }

    /// <summary>
    /// Classification happens outside the try, so e.Handled is always set from it even when
    /// reporting or the dialog throws. The empty catch keeps a failure inside the handler from
    /// raising a second unhandled exception.
    /// </summary>
    private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        bool isRecoverable = IsRecoverableException(e.Exception);
        try
        {
            Logger?.LogError(e.Exception, "Unhandled exception from Dispatcher. Recoverable: {Recoverable}", isRecoverable);
            //App Session and App err
            cloudState?.SendApplicationError("Unhandled exception from Dispatcher", e.Exception, "", "", !isRecoverable);
            // For fatal errors AppState is told the app is closing before the modal dialog blocks
            // this thread.
            if (!isRecoverable)
            {
                appState?.SendClosed();
                ShowCriticalErrorDialog(e.Exception);
            }
            else
            {
                ShowRecoverableErrorNotification(e.Exception);
            }
        }
        catch (Exception) {  }
        // False leaves the exception unhandled, so WPF's default termination proceeds after the
        // critical dialog closes. True keeps the dispatcher running.
        e.Handled = isRecoverable;
    }

    /// <summary>
    /// ExceptionObject is not guaranteed to be an Exception, so the cast can yield null, which is
    /// still logged and sent. Every report from here is flagged fatal.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            var exception = e.ExceptionObject as Exception;

            Logger?.LogCritical(exception, "Unhandled exception from Current Domain. Terminating: {IsTerminating}", e.IsTerminating);
            cloudState?.SendApplicationError("Unhandled exception from Current Domain", exception, "", "", true);
            if (e.IsTerminating)
            {
                // SaveSettings catches its own errors. The inner catch mainly keeps a SendClosed
                // failure from skipping nothing else and from escaping a terminating process.
                try
                {
                    SaveSettings(userAppSettings);
                    appState?.SendClosed();
                }
                catch { }
            }
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Decides in three stages: runtime-corrupting exception types, then missing core state, then
    /// stack-trace text. Example: a NullReferenceException whose stack trace contains "CreateShell"
    /// returns false, while the same exception raised from a button handler with state intact
    /// returns true.
    /// </summary>
    private bool IsRecoverableException(Exception ex)
    {
       if(ex is OutOfMemoryException ||
            ex is StackOverflowException ||
            ex is AccessViolationException ||
            ex is SEHException)
            return false;

        // Without drawing state or a container, continuing would fail on the next use, so this is
        // treated as fatal.
        if (appState?.drawingState == null || Container == null)
        {
            Logger?.LogCritical("Critical application state is null - treating as fatal");
            return false;
        }

        var stackTrace = ex.StackTrace ?? "";
        // Matches plain substrings of the trace text. Any frame from the container library or from
        // the two startup methods marks the failure as startup-time and fatal.
        if (stackTrace.Contains("DryIoc") ||
            stackTrace.Contains("RegisterTypes") ||
            stackTrace.Contains("CreateShell"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The dispatcher handler may not be on the UI thread in every case, so the dialog is
    /// marshalled there before it is shown.
    /// </summary>
    private void ShowCriticalErrorDialog(Exception ex)
    {
       ThreadHelper.InvokeIfNecessary(() =>
        {
            WarningMsgBox("Critical Error", "A critical error has occurred and the application must close.\n\n" + ex.Message);
        });
    }

    private void ShowRecoverableErrorNotification(Exception ex)
    {
        Logger?.LogInformation("Showing recoverable error notification to user");

        WarningMsgBox("Error Occurred", ex.Message + "\n\nThe application will attempt to continue running.\nContact support if issue persists.");
    }

    /// <summary>
    /// Prism's dialog service is preferred. Before CreateShell has resolved it, a system MessageBox
    /// is used so the message is never lost.
    /// </summary>
    private void WarningMsgBox(string title, string message)
    {
        if (dialogService == null)
        {
            System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var dialogParams = new Prism.Services.Dialogs.DialogParameters
        {
            { "title", title },
            { "message", message }
        };

        // The callback ignores the result, because the dialog is informational only.
        dialogService?.ShowDialog("WarningView", dialogParams, result => { });
    }

    /// <summary>
    /// Both modules initialize as soon as the catalog is processed during startup rather than on
    /// demand.
    /// </summary>
    protected override void ConfigureModuleCatalog(Prism.Modularity.IModuleCatalog moduleCatalog)
    {
        base.ConfigureModuleCatalog(moduleCatalog);

        //Modules
        moduleCatalog.AddModule<UIDrawing.MainModule>(Prism.Modularity.InitializationMode.WhenAvailable);
        moduleCatalog.AddModule<UIToolbars.ButtonModule>(Prism.Modularity.InitializationMode.WhenAvailable);
    }

    /// <summary>
    /// Order matters here. The logger comes first so later steps can log; AppState needs the
    /// persistence service and launch flags; settings follow AppState because default hotkeys come
    /// from it. Registrations come last and capture the built instances. FeatureFlags were set in
    /// OnStartup before Prism calls this.
    /// </summary>
    protected override void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry)
    {
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        levelSwitch.MinimumLevel = LogEventLevel.Information;
        // Information is the baseline, and the Debug feature flag lowers it to Debug. The sink
        // below is open at Verbose, so this switch alone decides what is written.
        if (FeatureFlags.Debug)
            levelSwitch.MinimumLevel = LogEventLevel.Debug;
            
        // The log folder sits in the machine-wide application data folder and is created on first
        // run, because the file sink needs it to exist.
        var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalrotra Brands", "Visual Lighting", "3.0", "Visual Designer");
        if (!Directory.Exists(logFolder))
        {
            Directory.CreateDirectory(logFolder);
        }
        // With daily rolling, Serilog inserts a date stamp before the extension, giving one file
        // per day.
        var logFilePath = Path.Combine(logFolder, "log_.json");

        // Each daily file is capped at 1,073,741,824 bytes (1024³, one GiB) and the newest 31
        // files are kept. Once a day's file reaches the cap, Serilog stops writing to it until the
        // next day's file.
        var seriLogger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.File(new JsonFormatter(), logFilePath, LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1_073_741_824L,
                    retainedFileCountLimit: 31,
                    rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var loggerFactory = new SerilogLoggerFactory(seriLogger);
        // A single "Main" category logger is shared. The registration returns this same instance
        // on every resolve, so all modules write to one sink.
        Microsoft.Extensions.Logging.ILogger sharedLogger = loggerFactory.CreateLogger("Main");

        containerRegistry.Register<Microsoft.Extensions.Logging.ILogger>(() => sharedLogger);
        Logger = sharedLogger;

        // Persistence defaults to in-memory. With the SQLite flag it opens the project database in
        // local application data, the same file RunCheckAutosaveCli probes.
        IProjectData persistanceService = new InMemory();
        if(FeatureFlags.UseInSqlite)
        {
            var db = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            db = Path.Combine(db, @"Jalrotra Brands", @"Visual Lighting", @"3.0", @"DesignerProject.db");
            persistanceService = new InSqlite(db, false);
        }

        // Detect launch flags.
        var launchArgs = Environment.GetCommandLineArgs();
        // The flags are matched anywhere on the command line, case-insensitively, independent of
        // the positional handling below.
        bool enableAutosaveRecovery = launchArgs.Any(a => string.Equals(a, "/enableAutosaveRecovery", StringComparison.OrdinalIgnoreCase));
        bool discardAutosave = launchArgs.Any(a => string.Equals(a, "/discardAutosave", StringComparison.OrdinalIgnoreCase));
        bool forceAutosaveRestore = launchArgs.Any(a => string.Equals(a, "/forceAutosaveRestore", StringComparison.OrdinalIgnoreCase));

        appState = new AppState(persistanceService, Logger, FeatureFlags.Debug,
            enableAutosaveRecovery, discardAutosave, forceAutosaveRestore);
        // Handlers are attached before settings and pipes are set up, so events raised by those
        // later steps are caught.
        appState.OnEngineReadyChanged += EngineReadyChanged;
        appState.OnRequestClose += AppState_OnRequestClose;
        appState.OnCalcProgressChanged += AppState_OnCalcProgressChanged;
        appState.OnWarpComm += AppState_OnWarpComm;
        appState.OnVisualUserIdReceived += AppState_OnVisualUserIdReceived;
        appState.OnEngineAuditsReceived += AppState_OnEngineAuditsReceived;
        appState.OnEngineAuditsCleared += AppState_OnEngineAuditsCleared;
        appState.OnAutosaveDetected += AppState_OnAutosaveDetected;
        appState.OnAutosaveNotification += AppState_OnAutosaveNotification;
        // Drawing state may be absent. Engine errors are then not reported to the cloud.
        if (appState.drawingState != null)
        {
            appState.drawingState.OnEngineError += App_OnEngineError;
        }


        //Post state creation that needs the app services to initialize
        cloudState = new ApplicationCloudState(appState.GetProjectData());

        // A missing file and an unreadable file both return null. A corrupt settings file is
        // therefore handled like a first launch and overwritten by the SaveSettings call in the
        // hotkey step.
        userAppSettings = LoadSettings();
        if (userAppSettings == null)
        {
            userAppSettings = new UserAppSettings();
            // ApplyInitialSettings reads window size from the userAppSettings field, which at this
            // point is the same object as its argument.
            ApplyInitialSettings(userAppSettings);  // only on first launch
        }
        // Expose the favorite colors as an application resource.
        Resources["FavoriteColors"] = userAppSettings.FavoriteColors;


            // Load hotkeys and apply defaults
        try
        {
            // The user's saved bindings are merged with the command defaults. Conflicts are
            // counted for the log, then removed, and the cleaned set is saved immediately so the
            // file matches what AppState applies.
            var defaultHotKeys = appState.GetDefaultHotKeys();
            var mergedHotKeys = HotKeySettingsService.MergeWithDefaults(userAppSettings.HotKeys, defaultHotKeys);
            var conflicts = HotKeySettingsService.GetConflicts(mergedHotKeys);
            if (conflicts.Count > 0)
            {
                Logger?.LogWarning("Hotkey conflicts detected at startup: {Count} conflict(s) cleared.", conflicts.Count);
            }
            var cleanedHotKeys = HotKeySettingsService.RemoveConflicts(mergedHotKeys);
            userAppSettings.HotKeys = cleanedHotKeys;
            SaveSettings(userAppSettings);
            appState.ApplyHotKeys(cleanedHotKeys);
        }
        catch (Exception ex)
        {
            // On any failure the saved bindings are overwritten with the defaults, so the app
            // always starts with a usable set.
            Logger?.LogWarning(ex, "Hotkey merge failed; falling back to command defaults.");
            var fallback = appState.GetDefaultHotKeys();
            userAppSettings.HotKeys = fallback;
            SaveSettings(userAppSettings);
            appState.ApplyHotKeys(fallback);
        }

        // Restore project-scoped user settings from DB when starting with an existing project.
        var restoredProjectSettings = persistanceService.GetEntityType<ProjectSettings>().FirstOrDefault();
        // Settings stored with the project take precedence. When the store has none, the
        // project-scoped part of the app-level settings is used.
        appState.ApplyUserSettings(restoredProjectSettings ?? userAppSettings.GetProjectSettings());

        // Singleton registrations return the instances built above. Plain Register for drawing
        // state and project data re-runs the lambda on each resolve, reading AppState's current
        // value.
        containerRegistry.RegisterSingleton<UserAppSettings>(() => userAppSettings);
        containerRegistry.Register<DisplayDrawingState>(() => appState.drawingState);
        containerRegistry.Register<IProjectData>(() => appState.GetProjectData());
        containerRegistry.RegisterSingleton<AppState>(() => appState);
        containerRegistry.RegisterSingleton<ApplicationCloudState>(() => cloudState);
        containerRegistry.RegisterSingleton<DomainLogic.WarpComms.IBridgeService>(() => appState.BridgeService);
        containerRegistry.RegisterSingleton<IUiDispatcher, WpfUiDispatcher>();
        containerRegistry.RegisterSingleton<UICore.Tutorial.ITutorialAnchorRegistry,
            UICore.Tutorial.TutorialAnchorRegistry>();

        //Inject strategy factory — DomainData must not reference DomainLogic
        Arrangement.StrategyFactory = ArrangementStrategyFactory.CreateFromTypeName;

        //Has CommandLine, load project/setup pipe.
        var cmdLines = GetPositionalArgs(Environment.GetCommandLineArgs());
        // Example: ["app.exe", "{guid}"] starts the pipes with that GUID. ["app.exe", "/file:x"]
        // is left for OnStartup, and a non-GUID value starts nothing.
        if (cmdLines.Length > 1)
        {
            // Skip positional[1] when it's a "/file:" argument — that is handled by
            // OnStartup → LoadFileAtStartupAsync and is not a CLI pipe handshake GUID.
            if (!cmdLines[1].StartsWith("/file:", StringComparison.OrdinalIgnoreCase))
            {
                // positional[1] is a pipe GUID unless it starts with /file:. Any other value starts
                // no pipes.
                if (Guid.TryParse(cmdLines[1], out var cliGuid))
                    appState.StartPipes(cliGuid);
            }
        }
        //if the file has a "file" command line it will be read in from the App control in OnStartup.

        //This in the registration should be the only time we go direct to the ProductService.
        //All other modules should access it through the ProdutClassificationModule.
        ProductService productService = null;
        // A constructor failure leaves null registered. Consumers resolving ProductService then
        // receive null and must handle its absence.
        try
        {
            productService = new ProductService();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to create ProductService");
            // App can continue without product search functionality
        }
        containerRegistry.RegisterSingleton<ProductService>(() => productService);

        containerRegistry.Register<SnapBarViewModel>();

        Logger?.LogInformation("Registered application types.");
    }

    /// <summary>
    /// Event handler for when engine audits are received from pipe communication
    /// </summary>
    private void AppState_OnEngineAuditsReceived(object sender, AuditResult[] audits)
    {
        // Audits arriving before OnInitialized are dropped, not queued.
        if (eventAggregator == null)
            return;

        // Forward to audit system with "Engine" source
        eventAggregator!.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
        {
            SourceName = "Engine",
            AuditResult = audits
        });
    }

    /// <summary>
    /// Event handler for when engine audits are cleared
    /// </summary>
    private void AppState_OnEngineAuditsCleared(object sender, string sourceName)
    {
        // An empty result list with a SubSource tells the audit system to clear that engine
        // sub-source's entries.
        if (eventAggregator == null)
            return;

        // Clear audits for the specified source (or all engine audits if empty)
        eventAggregator!.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
        {
            SourceName = "Engine",
            SubSource = sourceName,
            AuditResult = Array.Empty<IAuditResult>()
        });
    }

    /// <summary>
    /// The event is published for listeners, and the prompt is shown on the UI thread. If this
    /// fires before OnInitialized, only the publish is skipped and the prompt still appears.
    /// </summary>
    private void AppState_OnAutosaveDetected(object sender, DateTime? timestamp)
    {
        eventAggregator?.GetEvent<AutosaveDetectedEvent>().Publish(new AutosaveDetectedPayload
        {
            Timestamp = timestamp
        });

        ThreadHelper.InvokeIfNecessary(() => ShowAutosaveRestorePrompt(timestamp));
    }

    /// <summary>
    /// Shows the Yes/No restore prompt. Wrapped in ThreadHelper.InvokeIfNecessary
    /// at the call site so the dialog is shown on the UI thread.
    /// </summary>
    private void ShowAutosaveRestorePrompt(DateTime? timestamp)
    {
        // "g" gives the short date and time in the current culture. ToLocalTime treats values of
        // unspecified kind as UTC.
        var formatted = timestamp.HasValue
            ? timestamp.Value.ToLocalTime().ToString("g")
            : "an earlier session";
        var message = $"Unsaved session found from {formatted}. Would you like to restore it?";
        var title = "Restore Previous Session?";

        // The MessageBox blocks until answered, so the response is published synchronously here.
        if (dialogService == null)
        {
            // No IDialogService wired — fall back to a synchronous MessageBox
            // so the user still gets a prompt.
            var result = System.Windows.MessageBox.Show(
                message,
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            PublishAutosaveResponse(result == MessageBoxResult.Yes);
            return;
        }

        // Parameters are passed as a query-style string. Only OK counts as restore; any other
        // result, including closing the dialog, declines.
        dialogService.ShowDialog("Confirmation",
            new Prism.Services.Dialogs.DialogParameters($"message={message}&title={title}"),
            r => PublishAutosaveResponse(r.Result == Prism.Services.Dialogs.ButtonResult.OK));
    }

    /// <summary>
    /// Publish the user's autosave-restore answer to both the EventAggregator
    /// and AppState.
    /// </summary>
    private void PublishAutosaveResponse(bool shouldRestore)
    {
        Logger?.LogInformation("User responded to autosave restore prompt: {ShouldRestore}", shouldRestore);
        eventAggregator?.GetEvent<AutosaveResponseEvent>().Publish(new AutosaveResponsePayload { ShouldRestore = shouldRestore });
        appState?.RespondToAutosave(shouldRestore);
    }

    private void AppState_OnAutosaveNotification(object sender, string message)
    {
        eventAggregator?.GetEvent<NotificationMessageEvent>().Publish(new NotificationMessage
        {
            Title = "Autosave",
            Message = message
        });
    }

    /// <summary>
    /// A present exception is reported as bad data and its absence as a crash. Both are flagged
    /// fatal.
    /// </summary>
    private void App_OnEngineError(object sender, EngineErrorEventArgs e)
    {
        if (e.Exception != null)
            cloudState?.SendApplicationError("Engine - Bad Data", e.Exception, "Engine", e.Message, true);
        else
            cloudState?.SendApplicationError("Engine Crash", null, "Engine", e.Message, true);
    }

    /// <summary>
    /// Only positive IDs start a cloud session. Zero or negative IDs, or a missing cloud state,
    /// just log a warning.
    /// </summary>
    private async void AppState_OnVisualUserIdReceived(object sender, int e)
    {
        if (cloudState != null && e > 0)
        {
            await cloudState.StartApplicationSession(e, userAppSettings);
            Logger?.LogInformation("started application session.");
        }
        else
        {
            Logger?.LogWarning("Visual User ID is not valid, cannot start application session.");
        }
    }

    private void LogEngineTime(EngineTimerData data)
    {
        if (data.IsCalculation)
        {
            cloudState?.AddApplicationLog("CalcTime", data.ElapsedSeconds.ToString(), "");
            Logger?.LogInformation("Calculation Time: {Time}", data.ElapsedSeconds);
        }
        else
        {
            cloudState?.AddApplicationLog("RenderTime", data.ElapsedSeconds.ToString(), "");
            Logger?.LogInformation("Render Time: {Time}", data.ElapsedSeconds);
        }
    }


    /// <summary>
    /// Only the first entry of the batch is reported. An empty array sends an empty name and an
    /// empty visibility value.
    /// </summary>
    private void LogCategoryChanged(CategoryVisiblityChanged[] obj)
    {
        var name = obj.FirstOrDefault()?.Name ?? string.Empty;
        cloudState?.AddApplicationLog("CategoryChanged", name, obj.FirstOrDefault()?.IsVisible.ToString() ?? "");
    }

    private void LogIesSelected(CloudIesFile file)
    {
        cloudState?.AddApplicationLog("IesSelected", file.Filename, "");
    }

    /// <summary>
    /// Logging of errors.
    /// </summary>
    private void LogCmdErrors(DrawingCommandStatus status)
    {
        // Only error-level statuses that carry an exception are sent. The active command's display
        // name identifies the source, falling back to a generic label.
        if (cloudState != null && status.Level == StatusLevel.Error && status.Exception != null)
        {
            // Skip logging WarpImportException when there are no actual errors
            // This avoids false-positive error logs for successful operations
            if (status.Exception is WarpImportException warpEx && !warpEx.Errors.Any())
            {
                return;
            }
            cloudState?.SendApplicationError(status.Message, status.Exception, appState?.drawingState?.ActiveCommandDisplayName ?? "DrawingCommand", "", true);
        }
    }

    private void LogCalcComplete(CalculationData data)
    {
        cloudState?.AddApplicationLog("CalcComplete", appState?.drawingState?.DrawingName ?? "", "");
    }


    private void LogDrawingCmd(DrawingCommand command)
    {
        cloudState?.AddApplicationLog(command.Id, "", "");
    }

    /// <summary>
    /// Event handler for when AppState receives a WarpComm message
    /// </summary>
    private void AppState_OnWarpComm(object sender, WarpCommData e)
    {
        eventAggregator?.GetEvent<WarpCommEvent>().Publish(e);
    }

    private void AppState_OnCalcProgressChanged(object sender, string e)
    {
        eventAggregator?.GetEvent<CalculationProgressEvent>().Publish(new CalculationProgressData()
        {
            Message = e
        });
    }

    /// <summary>
    /// The async void signature lets the event await the shutdown sequence.
    /// </summary>
    private async void AppState_OnRequestClose(object sender, EventArgs e)
    {
         await DoShutDown();
    }

    /// <summary>
    /// Example: a virtual screen 1080 high with an 800-high window gives a top of 140.
    /// VirtualScreenHeight spans all monitors, so on multi-monitor setups the centre is across the
    /// combined desktop.
    /// </summary>
    private void ApplyInitialSettings(UserAppSettings settings)
    {
        try
        {
            settings.ThemeIsDark = WindowsThemeDetector.IsWindowsDarkTheme();
            if (settings.ThemeIsDark)
                UITheme.Theme.LoadThemeType(UITheme.ThemeType.Dark);

            // Center on screen — no reliance on persisted window position
            if (userAppSettings != null)
            {
                settings.WindowTop = (int)((SystemParameters.VirtualScreenHeight - userAppSettings.WindowHeight) / 2);
                settings.WindowLeft = (int)((SystemParameters.VirtualScreenWidth - userAppSettings.WindowWidth) / 2);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Couldn't apply initial settings");
        }
    }

    /// <summary>
    /// The cloud session is ended and awaited first. The rest runs on the UI thread: save settings,
    /// mark a clean exit in project data, notify AppState, wait one second, then shut down.
    /// </summary>
    private async Task DoShutDown()
    {
        if (cloudState != null)
            await cloudState.EndApplicationSession();
        ThreadHelper.InvokeIfNecessary(async () =>
        {
            Logger?.LogInformation("Designer closing");
            SaveSettings(userAppSettings);
            appState?.GetProjectData().MarkCleanExit();
            appState?.SendClosed();
            await Task.Delay(1000);
            System.Windows.Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// A null aggregator is logged as a warning, and the publish is then skipped by the
    /// null-conditional.
    /// </summary>
    private void EngineReadyChanged(object sender, bool e)
    {
        Logger?.LogInformation("App publishing ready changed to {Ready}", e);
        if (eventAggregator == null)
            Logger?.LogWarning("EventAggregator is null, cannot publish EngineReadyEvent");
        eventAggregator?.GetEvent<EngineReadyEvent>().Publish(e);
    }

    #region [User Settings]

    private static string GetSettingsPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Jalrotra Brands", @"Visual Lighting", @"3.0", "DesignerSettings.json");
    }

    /// <summary>
    /// Returns null on a missing file or any read or parse error. The JSON literal null also
    /// deserializes to null, and callers treat all three the same way.
    /// </summary>
    private UserAppSettings LoadSettings()
    {
        var settingsPath = GetSettingsPath();
        try
        {
            if (File.Exists(settingsPath))
            {
                var settingsJson = File.ReadAllText(settingsPath);
                return JsonSerializer.Deserialize<UserAppSettings>(settingsJson);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error loading settings from {Path}", settingsPath);
        }
        return null;
    }

    /// <summary>
    /// A null argument is ignored. Write errors, including a missing folder, are logged and never
    /// thrown, so the call is usable from exception handlers.
    /// </summary>
    private void SaveSettings(UserAppSettings settings)
    {
        if (settings == null)
            return;

        var settingsPath = GetSettingsPath();
        try
        {
            var settingsJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, settingsJson);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error writing settings to {Path}", settingsPath);
        }
    }
    #endregion

    /// <summary>
    /// Runs after the shell and modules are up, which makes this the first point where the event
    /// aggregator can be resolved. Subscriptions come before RequestAuthorizationInfo, so events it
    /// triggers are already handled.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        eventAggregator = Container.Resolve<IEventAggregator>();
        Logger?.LogInformation("Event Aggregator started");

        //Subscribe to events where app manages the action directly.
        eventAggregator.GetEvent<RequestCloseApplication>().Subscribe(async () => await DoShutDown());

        // Other components ask for a save through the aggregator, and the shared settings instance
        // is written.
        eventAggregator.GetEvent<RequestSaveUserSettingsEvent>().Subscribe(() => SaveSettings(userAppSettings));

        //Setup logging for cloud events
        eventAggregator?.GetEvent<WarpCommEvent>().Publish(new WarpCommData { Type = "Logging started" });
        try
        {
            if (appState != null)
            {
                eventAggregator?.GetEvent<DrawingCommandEvent>().Subscribe(LogDrawingCmd);

                eventAggregator?.GetEvent<CalculationCompleteEvent>().Subscribe(LogCalcComplete);

                eventAggregator?.GetEvent<DrawingCommandStatusEvent>().Subscribe(LogCmdErrors);

                eventAggregator?.GetEvent<CloudIesSelectedEvent>().Subscribe(LogIesSelected);

                eventAggregator?.GetEvent<CategoryVisibilityEvent>().Subscribe(LogCategoryChanged);

                eventAggregator?.GetEvent<EngineTimerEvent>().Subscribe(LogEngineTime);

                eventAggregator?.GetEvent<HandledExceptionEvent>().Subscribe(LogHandledException);

                // This can lead to OnVisualUserIdReceived, which starts the cloud session.
                appState.RequestAuthorizationInfo();

                // Deliver any buffered autosave notification.
                appState.FlushPendingAutosaveNotification();
            }
            else
            {
                Logger?.LogWarning("AppState is null, cannot create CloudState");
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to create CloudState");
        }
    }

    /// <summary>
    /// The error is logged locally before the cloud send, so it is recorded even when the send
    /// fails.
    /// </summary>
    private void LogHandledException(HandledExceptionData data)
    {
        Logger?.LogError(data.Exception, "Handled exception from {Source}", data.Source);
        try
        {
            cloudState?.SendApplicationError(
                $"Handled exception from {data.Source}",
                data.Exception,
                data.Source,
                data.Info ?? "",
                true);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to send handled exception to cloud");
        }
    }

    /// <summary>
    /// The probe flag is checked before base.OnStartup, so no container, modules or window are
    /// created in that mode. The feature set must be chosen before base.OnStartup because
    /// RegisterTypes reads FeatureFlags.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        var cliArgs = Environment.GetCommandLineArgs();

        // Console-only autosave check: exit before creating any WPF resources.
        if (cliArgs.Any(a => string.Equals(a, "--check-autosave", StringComparison.OrdinalIgnoreCase)))
        {
            RunCheckAutosaveCli();
            Environment.Exit(0);
            return;
        }
        var positionalArgs = GetPositionalArgs(Environment.GetCommandLineArgs());
        // Example: ["app.exe", "{guid}", "1"] selects the Developer set, as does a debug.txt file
        // beside the executable. Anything else selects Standard.
        if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.txt")) || (positionalArgs.Length > 2 && positionalArgs[2] == "1"))
            FeatureFlags.SetFeatureSet(FeatureFlags.FeatureSets.Developer);
        else
            FeatureFlags.SetFeatureSet(FeatureFlags.FeatureSets.Standard);

        base.OnStartup(e);

        // Example: /file:"a b.x" yields a b.x after the prefix is removed and surrounding quotes
        // are trimmed. This runs after base.OnStartup, so AppState already exists.
        if (positionalArgs.Length > 1 && positionalArgs[1].StartsWith("/file:", StringComparison.OrdinalIgnoreCase))
        {
            var filePath = positionalArgs[1].Substring("/file:".Length).Trim('"');
            if (File.Exists(filePath))
            {
                // Load the file after the window is initialized
                _ = LoadFileAtStartupAsync(filePath);
            }
            else
            {
                Logger?.LogWarning("File specified in command line does not exist: {FilePath}", filePath);
            }
        }
    }

    /// <summary>
    /// Runs a tiny side-channel autosave probe (<c>Visual Designer.exe --check-autosave</c>):
    /// reads <c>DesignerProject.db</c> only — no Prism, WPF main window, or engine services.
    /// Emits a single JSON object on stdout.
    /// </summary>
    private static void RunCheckAutosaveCli()
    {
        // Any failure writes a message to standard error and exits with code 1. On success
        // OnStartup exits with code 0.
        try
        {
            var db = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Jalrotra Brands", @"Visual Lighting", @"3.0", @"DesignerProject.db");

            bool autosavePending = false;
            string schemaVersion = null;
            string revitProjectId = null;
            if (File.Exists(db))
            {
                try
                {
                    // The connection is opened read-only, so probing never changes the database.
                    using (var conn = new SqliteConnection("Data Source=" + db + ";Mode=ReadOnly;"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT clean_exit, schema_version, revit_project_id FROM session_meta LIMIT 1;";
                            using (SqliteDataReader rd = cmd.ExecuteReader())
                            {
                                if (rd.Read())
                                {
                                    // Example: clean_exit 0 gives pending true. A value of 1 or
                                    // NULL gives false, as does a missing row.
                                    autosavePending = !rd.IsDBNull(0) && rd.GetInt64(0) == 0L;
                                    schemaVersion = rd.IsDBNull(1) ? null : rd.GetString(1);
                                    revitProjectId = rd.IsDBNull(2) ? null : rd.GetString(2);
                                }
                            }
                        }
                    }
                }
                catch (SqliteException)
                {
                    // No session_meta row yet (fresh DB) — leave defaults.
                }
            }

            // One JSON object with the three values is written as a single line, and null fields
            // serialize as JSON null.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                autosavePending,
                schemaVersion,
                revitProjectId
            }));
            Console.Out.Flush();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("check-autosave failed: " + ex.Message);
            Console.Error.Flush();
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Loads a file specified via command line argument after OnStartup.
    /// </summary>
    private async Task LoadFileAtStartupAsync(string filePath)
    {
        // The file is opened by starting a drawing command with the path as its only parameter,
        // which needs drawing state to exist.
        if (appState?.drawingState == null)
        {
            Logger?.LogWarning("AppState or drawing state is not initialized, cannot load file from command line: {FilePath}", filePath);
            return;
        }

        try
        {
            Logger?.LogInformation("Loading file from command line: {FilePath}", filePath);
            appState.drawingState.StartCommand("revit", new Dictionary<string, object>
            {
                { "filePath", filePath }
            });
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to load file from command line: {FilePath}", filePath);
        }
    }
}
