using System.Diagnostics;
using System.Windows;
using UICore;
using UICore.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System.Collections.ObjectModel;

namespace UIToolbars.Notifications;

/// <summary>
/// ViewModel for the notification panel in <see cref="NotificationView"/>.
///
/// <para>Shows a feedback prompt once enough commands have completed and enough
/// minutes since app start and days since the last prompt have passed.
/// The last prompt time persists to user settings.</para>
/// </summary>
class NotificationViewModel : BindableNaviableBase
{
    private readonly IEventAggregator eventAggregator;
    // Last prompt timestamp lives in user settings so it survives across sessions.
    private readonly UserAppSettings settings;
    /// <summary>
    /// Local time at construction; the minutes gate is measured from here.
    /// </summary>
    private DateTime appStartedTime;
    private int commandsCompleted;

    private Visibility showFeedback = Visibility.Collapsed;    // The asking for feedback UI state
    private Visibility showNoNotices = Visibility.Collapsed;   // Showing no notices UI state
    /// <summary>
    /// One value serves all three gates. At 10, the prompt needs at least 10 completed commands,
    /// more than 10 minutes since start and more than 10 days since the last nag.
    /// </summary>
    private int feedbackThreshold = 10;

    public ObservableCollection<NoticeBody> Notices { get; } = [];

    // presentation Commands and events
    public DelegateCommand HideFeedback { get; private set; }
    public DelegateCommand GiveFeedback { get; private set; }

    // presentation properties
    public Visibility ShowFeedback { get => showFeedback; set => SetProperty(ref showFeedback, value); }
    public Visibility ShowNoNotices { get => showNoNotices; set => SetProperty(ref showNoNotices, value); }

    public NotificationViewModel(IEventAggregator eventAggregator, UserAppSettings settings, IRegionManager regionManager) : base(regionManager)
    {
        this.eventAggregator = eventAggregator;
        this.settings = settings;

        appStartedTime = DateTime.Now;
        // subscriptions to events
        this.eventAggregator.GetEvent<DrawingCommandStatusEvent>().Subscribe(TrackCommands);
        eventAggregator.GetEvent<CalculationCompleteEvent>().Subscribe(CalculationCompleted);
        this.eventAggregator.GetEvent<NotificationMessageEvent>().Subscribe(HandleMessage);

        if (FeatureFlags.Debug)
            feedbackThreshold = 1; // Easier to test multiple times when DEBUG is on.

        // Connect the delegate commands
        HideFeedback = new DelegateCommand(HideFeedbackPrompt);
        GiveFeedback = new DelegateCommand(LaunchFeedback);
        // At construction the list is empty and the prompt collapsed, so "No notifications" shows.
        ShowSomething();
    }


    private void HideFeedbackPrompt()
    {
        ShowFeedback = Visibility.Collapsed;
        // Dismissing counts as answering, so the days gate restarts from now.
        SaveFeedbackNagTime();
        ShowSomething();
    }

    private void LaunchFeedback()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.feedback.example/links/linkRedirect.aspx?linkid=3001",
                UseShellExecute = true
            });
        }
        catch
        {
            // URL open failed — suppress; user sees no navigation, the prompt time is still saved.
        }
        // Saved even when the browser failed to open, so a failure does not cause an immediate
        // re-prompt.
        SaveFeedbackNagTime();
        ShowFeedback = Visibility.Collapsed;
        ShowSomething();
    }

    // No notices or feedback
    private void ShowSomething()
    {
        // The empty-state text shows only when there are no notices and no feedback prompt.
        if (Notices.Count == 0 && ShowFeedback == Visibility.Collapsed)
            ShowNoNotices = Visibility.Visible;
        else
            ShowNoNotices = Visibility.Collapsed;
    }

    // Notifies ribbon badge plus any visible feedback prompt.
    private void PublishNoticeCount() =>
        eventAggregator
            .GetEvent<NotificationCountEvent>()
            .Publish(Notices.Count + (ShowFeedback == Visibility.Visible ? 1 : 0));

    // Clears the ribbon badge once the user has seen notices in this session.
    private void PublishSeen() =>
        eventAggregator
            .GetEvent<NotificationCountEvent>()
            .Publish(0);

    // Records when the feedback prompt was last answered or dismissed.
    private void SaveFeedbackNagTime()
    {
        settings.LastFeedbackNag = DateTime.Now;
    }

    // If the message has a title and text, then it is pushed on the user interface
    // otherwise these just need to reset the UI for notifications
    private void HandleMessage(NotificationMessage msg)
    {
        // A message missing a title or a message adds nothing and republishes no count, but the
        // empty state is still refreshed.
        if (!string.IsNullOrEmpty(msg.Title) &&
            !string.IsNullOrEmpty(msg.Message))
        {
            NoticeBody tab = new() {Title = msg.Title, Message = msg.Message};

            if (!string.IsNullOrEmpty(msg.Action1Text))
            {
                tab.ShowAction1 = Visibility.Visible;
                tab.Action1Text = msg.Action1Text;
            }

            if (!string.IsNullOrEmpty(msg.Action2Text))
            {
                tab.ShowAction2 = Visibility.Visible;
                tab.Action2Text = msg.Action2Text;
            }

            Notices.Add(tab);
            // The badge counts notices plus one for a visible prompt: 2 notices with the prompt
            // showing publishes 3.
            PublishNoticeCount();
        }
        ShowSomething();
    }

    // Counts only successful commands toward the feedback-nag threshold
    // via the DrawingCommandStatus.Complete flag.
    private void TrackCommands(DrawingCommandStatus status)
    {
        // Incomplete statuses are ignored. The counter is never reset, so once the count gate is
        // crossed it stays crossed for the session.
        if (status.Complete)
            commandsCompleted++;
    }

    // Shows the feedback prompt once all thresholds are crossed.
    private void CalculationCompleted(CalculationData data)
    {
        // Gate order: command count > minutes since start > days since last nag.
        // Same threshold (debug: 1) is reused for minutes and days so the gate is easy to demo.
        if (commandsCompleted >= feedbackThreshold)
            if ((DateTime.Now - appStartedTime).TotalMinutes > feedbackThreshold)
                if ((DateTime.Now - settings.LastFeedbackNag).TotalDays > feedbackThreshold)
                {
                    // The nag time is saved only on dismiss or give, so while the prompt stays
                    // unanswered each later calculation re-shows it and republishes the count.
                    ShowFeedback = Visibility.Visible;
                    ShowSomething();
                    PublishNoticeCount(); // Now from feedback plus regular notices
                }
    }

    public void RemoveNotice(NoticeBody notice)
    {
        // Removing a notice that is not in the list changes nothing but still refreshes the empty
        // state.
        Notices.Remove(notice);
        ShowSomething();
    }

    /// <summary>Sets appStartedTime directly for tests that need to exercise
    /// MinutesSinceStart &gt; threshold without sleeping.</summary>
    internal void SetAppStartTimeForTest(DateTime appStartTime) => appStartedTime = appStartTime;

    // Clears the ribbon badge when the panel becomes visible.
    public void NoticesSeen() =>
        eventAggregator
            .GetEvent<NotificationCountEvent>()
            .Publish(0);
}
