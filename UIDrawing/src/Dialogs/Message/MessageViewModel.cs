/*
 * Backs a one-button message dialog. OnDialogOpened overrides the default text from the "message"
 * and "title" parameters, and YesCommand closes the dialog through RequestClose with OK.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;

namespace UIDrawing.Dialogs.Message
{
	/// <summary>
	/// Same contract as the warning dialog: one button, closes with OK.
	/// </summary>
	internal class MessageViewModel : BindableBase, IDialogAware
	{
		/// <summary>
		/// These defaults match the confirmation dialog's text, so a caller that omits both keys
		/// sees "Are you sure?" under "Confirmation".
		/// </summary>
		private string message = "Are you sure?";
		private string title = "Confirmation";
		public MessageViewModel(IEventAggregator eventAggregator)
		{
			// The empty handler keeps the event non-null before the dialog service subscribes.
			RequestClose += (s) =>
			{
			};
			YesCommand = new DelegateCommand(YesAction);

		}

		public string Title { get { return title; } set { SetProperty(ref title, value); } }
		public string Message { get { return message; } set { SetProperty(ref message, value); } }
		public event Action<IDialogResult> RequestClose;
		public DelegateCommand YesCommand { get; private set; }
		public bool CanCloseDialog() { return true; }
		/// <summary>
		/// Nothing to release on close, since no subscriptions or timers are held.
		/// </summary>
		public void OnDialogClosed() { }
		public void OnDialogOpened(IDialogParameters parameters)
		{

			// Only keys present in the parameters override the defaults.
			if (parameters.ContainsKey("message"))
			{
				this.Message = parameters.GetValue<string>("message");
			}
			if (parameters.ContainsKey("title"))
			{
				this.Title = parameters.GetValue<string>("title");
			}
		}

		private void YesAction()
		{
			this.RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
		}
	}
}
