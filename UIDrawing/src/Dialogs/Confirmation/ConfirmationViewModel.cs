/*
 * Backs a two-button confirmation dialog under the Prism dialog service. OnDialogOpened copies the
 * optional "message" and "title" parameters into bindable properties, and YesCommand or NoCommand
 * closes the dialog by raising RequestClose with a result.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;

namespace UIDrawing.Dialogs.Confirmation
{
	/// <summary>
	/// Yes closes with OK and No with Cancel, so callers must test for OK rather than for "not
	/// Cancel".
	/// </summary>
	internal class ConfirmationViewModel : BindableBase, IDialogAware
	{
		/// <summary>
		/// Defaults shown when the caller passes neither key.
		/// </summary>
		private string message = "Are you sure?";
		private string title = "Confirmation";
		public ConfirmationViewModel(IEventAggregator eventAggregator)
		{
			// The empty handler keeps the event non-null even before the dialog service attaches
			// its own.
			RequestClose += (s) =>
			{
			};
			YesCommand = new DelegateCommand(YesAction);
			NoCommand = new DelegateCommand(NoAction);
		}

		public string Title { get { return title; } set { SetProperty(ref title, value); } }
		public string Message { get { return message; } set { SetProperty(ref message, value); } }
		public event Action<IDialogResult> RequestClose;
		public DelegateCommand YesCommand { get; private set; }
		public DelegateCommand NoCommand { get; private set; }
		/// <summary>
		/// Always true, so no close request is ever vetoed.
		/// </summary>
		public bool CanCloseDialog() { return true; }
		public void OnDialogClosed() { }
		public void OnDialogOpened(IDialogParameters parameters)
		{

			// Absent "message" or "title" keeps the default text.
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
		private void NoAction()
		{
			this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
		}
	}
}
