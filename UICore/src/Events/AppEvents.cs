using System.Windows;
using Prism.Events;

namespace UICore.Events
{
    /// <summary>Asks the application to save the user settings now.</summary>
    public class RequestSaveUserSettingsEvent : PubSubEvent { }

    /// <summary>Asks the application to shut down.</summary>
    public class RequestCloseApplication : PubSubEvent { }

    /// <summary>Asks for the guided tutorial to be shown again.</summary>
    public class StartTutorialEvent : PubSubEvent { }

    /// <summary>True once the calculation engine is ready for commands, false when it is not.</summary>
    public class EngineReadyEvent : PubSubEvent<bool> { }

    /// <summary>True when the rendered view is out of date with the project.</summary>
    public class StaleRenderingEvent : PubSubEvent<bool> { }

    public class ThemeChangedEvent : PubSubEvent<ThemeState> { }

    public class ThemeState
    {
        public bool Dark { get; set; }
    }

    public class WindowStateEvent : PubSubEvent<AppWindowState> { }

    /// <summary>The main window's state now and before the change.</summary>
    public class AppWindowState
    {
        public WindowState Current { get; set; }
        public WindowState Last { get; set; }
    }

    public class TitleBarStatusEvent : PubSubEvent<TitleBarStatus> { }

    public class TitleBarStatus
    {
        public string Title { get; set; }
    }

    public class NotificationMessageEvent : PubSubEvent<NotificationMessage> { }

    /// <summary>A notice for the notification panel; the action texts, when set, show its buttons.</summary>
    public class NotificationMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Action1Text { get; set; }
        public string Action2Text { get; set; }
    }

    /// <summary>Number of notices waiting in the notification panel.</summary>
    public class NotificationCountEvent : PubSubEvent<int> { }

    public class HandledExceptionEvent : PubSubEvent<HandledExceptionData> { }

    /// <summary>An exception that was caught and handled, reported with where it happened.</summary>
    public class HandledExceptionData
    {
        public Exception Exception { get; set; }
        public string Source { get; set; }
        public string Info { get; set; }
    }

    public class EngineTimerEvent : PubSubEvent<EngineTimerData> { }

    /// <summary>How long an engine run took, and whether it was a calculation.</summary>
    public class EngineTimerData
    {
        public int ElapsedSeconds { get; set; }
        public bool IsCalculation { get; set; }
    }

    public class AutosaveDetectedEvent : PubSubEvent<AutosaveDetectedPayload> { }

    /// <summary>An autosave left by a session that did not close cleanly, with when it was written.</summary>
    public class AutosaveDetectedPayload
    {
        public DateTime? Timestamp { get; set; }
    }

    public class AutosaveResponseEvent : PubSubEvent<AutosaveResponsePayload> { }

    public class AutosaveResponsePayload
    {
        public bool ShouldRestore { get; set; }
    }

    public class WarpCommEvent : PubSubEvent<DomainLogic.WarpComms.WarpCommData> { }
}
