/*
 * Backs a progress dialog for engine work: aggregator events drive the bound Message, Progress and
 * Indeterminate properties, a one-second timer refreshes an elapsed-time string from a stopwatch,
 * and an engine-ready event closes the dialog. Subscriptions are made in the constructor and
 * removed in OnDialogClosed. The timer and stopwatch start only in OnDialogOpened, so the ready
 * event can close the dialog only after it has opened.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.Media;
using System.Timers;
using System.Windows;
using UICore;
using UICore.Events;

namespace UIDrawing.Dialogs.CalcProgress
{
	internal class ProgressViewModel : BindableBase, IDialogAware
	{
		private readonly IEventAggregator _eventAggregator;
		public string Title { get; set; } = "Calculating...";

		private string message = "Starting...";
		private readonly System.Timers.Timer _timer;
		private readonly System.Diagnostics.Stopwatch _stopwatch;
		/// <summary>
		/// Keeps its default value unless DoCancel sets Cancel, so a close from the engine-ready
		/// path reports the default result.
		/// </summary>
		private ButtonResult result { get; set; }

		public ProgressViewModel(IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
			_eventAggregator.GetEvent<CalculationProgressEvent>().Subscribe(CalculationProgress);
			_eventAggregator.GetEvent<CalculationCompleteEvent>().Subscribe(CalculationCompleted);
			_eventAggregator.GetEvent<EngineReadyEvent>().Subscribe(EngineReadied);

			RequestClose += (r) =>
			{
			};
			_stopwatch = new Stopwatch();
			_timer = new System.Timers.Timer(1000);
			CloseCommand = new DelegateCommand(DoClose);
			CancelCommand = new DelegateCommand(DoCancel);
		}

		public string Message { get { return message; } set { SetProperty(ref message, value); } }

		private string timer = "...";
		public string Timer { get { return timer; } set { SetProperty(ref timer, value); } }


		private bool indeterminate = true;
		public bool Indeterminate { get { return indeterminate; } set { SetProperty(ref indeterminate, value); } }

		private int progress;
		public int Progress { get { return progress; } set { SetProperty(ref progress, value); } }
		public event Action<IDialogResult> RequestClose;
		public DelegateCommand CloseCommand { get; private set; }
		public DelegateCommand CancelCommand { get; private set; }
		public bool CanCloseDialog() { return true; }
		public void OnDialogClosed()
		{
			_eventAggregator.GetEvent<CalculationProgressEvent>().Unsubscribe(CalculationProgress);
			_eventAggregator.GetEvent<CalculationCompleteEvent>().Unsubscribe(CalculationCompleted);
			_eventAggregator.GetEvent<EngineReadyEvent>().Unsubscribe(EngineReadied);
			_timer.Stop();
			// Detaching pairs with the attach in OnDialogOpened, so reopening the same instance
			// adds only one handler.
			_timer.Elapsed -= Timer_Elapsed;
		}
		public void OnDialogOpened(IDialogParameters parameters)
		{

			if (parameters.ContainsKey("title"))
			{
				this.Title = parameters.GetValue<string>("title");
			}
			this.Message = "...";
			_timer.Elapsed += Timer_Elapsed;
			_timer.Start();
			_stopwatch.Start();
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Timer = "Elapsed Time: " + FormatTimeSpan(_stopwatch.Elapsed);
		}

		/// <summary>
		/// Picks the coarsest unit that fits: 0.5 s gives "0 s", 42 s gives "42 s", 75 s gives
		/// "1:15" and 3725 s gives "1:02:05"; hours are not capped.
		/// </summary>
		private static string FormatTimeSpan(TimeSpan timeSpan)
		{
			return timeSpan.TotalSeconds < 1
				? "0 s"
				: timeSpan.TotalMinutes < 1
					? $"{timeSpan.Seconds} s"
					: timeSpan.TotalHours < 1
						? $"{timeSpan.Minutes}:{timeSpan.Seconds:D2}"
						: $"{(int)timeSpan.TotalHours}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
		}
		private void EngineReadied(bool ready)
		{
			// The stopwatch runs from OnDialogOpened until the first close here, so stopping it
			// turns later ready events into no-ops.
			if (_stopwatch.IsRunning && ready)
			{
				// Close the dialog after the engine says it is ready and we are getting an update
				_stopwatch.Stop();

                DoClose();
            }
		}

        private void CalculationCompleted(CalculationData data)
		{
			// Plays a sound only for runs longer than ten seconds.
			if (_stopwatch.Elapsed > TimeSpan.FromSeconds(10))
			{
				SystemSounds.Hand.Play();
			}

			// IsCalculation is true when the title contains CALC in any letter case, as the
			// default "Calculating..." does; seconds are truncated, so 9.9 s reports 9.
			_eventAggregator.GetEvent<EngineTimerEvent>().Publish(new EngineTimerData() {
                IsCalculation = this.Title.ToUpper().Contains("CALC"),
				ElapsedSeconds = (int)_stopwatch.Elapsed.TotalSeconds
            });
		}

		private void CalculationProgress(CalculationProgressData progressData)
		{
			if (progressData.Message != null)
			{
				// Null messages are ignored, and null characters are stripped before parsing.
				string message = progressData.Message.Replace("\0", "");
				
				// Check for progress value (new format)
				int parsed = EngineStatusParse.ParseProgess(message);
				// A non-negative value switches the bar to determinate and shows the parsed
				// status. A negative value makes the bar indeterminate and keeps the last message.
				if (parsed >= 0)
				{
					Progress = parsed;
					this.Message = string.Empty;
					Indeterminate = false;
					this.Message = EngineStatusParse.ParseStatus(message);
				}
				else
				{
					Indeterminate = true;
				}
			}
		}

		private void DoClose()
		{
			// Event handlers may run off the UI thread, so RequestClose is raised on the
			// dispatcher thread, synchronously through Invoke when needed.
			if (System.Windows.Application.Current.Dispatcher.CheckAccess())
			{
				this.RequestClose?.Invoke(new DialogResult(result));
			}
			else
			{
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					this.RequestClose?.Invoke(new DialogResult(result));
				});
			}
		}

		private void DoCancel()
		{
			result = ButtonResult.Cancel;
			this.DoClose();
		}
	}
}
