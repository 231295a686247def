/*
 * Backs a confirmation dialog whose title and message default to "Confirmation" and "Are you
 * sure?". The "title" and "message" dialog parameters replace them on open, and a missing key
 * keeps the current value. Only YesCommand raises RequestClose, always with an OK result.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;

namespace UIDrawing.Dialogs.Warning
{
	internal class WarningViewModel : BindableBase, IDialogAware
	{
		private string message = "Are you sure?";
		private string title = "Confirmation";
		public WarningViewModel(IEventAggregator eventAggregator)
		{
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
		public void OnDialogClosed() { }
		public void OnDialogOpened(IDialogParameters parameters)
		{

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
