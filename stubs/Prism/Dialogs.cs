// Stand-in for Prism's dialog service (Prism.Services.Dialogs): dialogs registered by name are shown in a
// plain modal window whose content is the view, its DataContext the IDialogAware view model.
using System.Windows;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs;

public enum ButtonResult
{
    Abort = 3,
    Cancel = 2,
    Ignore = 5,
    No = 7,
    None = 0,
    OK = 1,
    Retry = 4,
    Yes = 6
}

public interface IDialogParameters
{
    void Add(string key, object value);
    bool ContainsKey(string key);
    int Count { get; }
    IEnumerable<string> Keys { get; }
    T GetValue<T>(string key);
    IEnumerable<T> GetValues<T>(string key);
    bool TryGetValue<T>(string key, out T value);
}

public class DialogParameters : ParametersBase, IDialogParameters
{
    public DialogParameters() { }
    public DialogParameters(string query) : base(query) { }
}

public interface IDialogResult
{
    IDialogParameters Parameters { get; }
    ButtonResult Result { get; }
}

public class DialogResult : IDialogResult
{
    public DialogResult() { }
    public DialogResult(ButtonResult result) { Result = result; }
    public DialogResult(ButtonResult result, IDialogParameters parameters) { Result = result; Parameters = parameters; }
    public IDialogParameters Parameters { get; private set; } = new DialogParameters();
    public ButtonResult Result { get; private set; } = ButtonResult.None;
}

public interface IDialogAware
{
    string Title { get; }
    event Action<IDialogResult> RequestClose;
    bool CanCloseDialog();
    void OnDialogClosed();
    void OnDialogOpened(IDialogParameters parameters);
}

public interface IDialogService
{
    void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
}

public static class DialogRegistryExtensions
{
    public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null) where TViewModel : IDialogAware
    {
        registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        ViewModelLocationProvider.Register<TView, TViewModel>();
    }
}

public class DialogService(IContainerExtension container) : IDialogService
{
    public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowInternal(name, parameters, callback, false);
    public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowInternal(name, parameters, callback, true);

    private void ShowInternal(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool modal)
    {
        parameters ??= new DialogParameters();
        var content = container.Resolve(typeof(object), name) as FrameworkElement
            ?? throw new InvalidOperationException($"The dialog {name} is not a FrameworkElement.");
        if (content.DataContext is not IDialogAware)
        {
            var vmType = ViewModelLocationProvider.GetViewModelType(content.GetType());
            if (vmType != null) content.DataContext = container.Resolve(vmType);
        }
        var viewModel = content.DataContext as IDialogAware
            ?? throw new InvalidOperationException($"The view model of dialog {name} must implement IDialogAware.");

        // This is a plain Window with fixed settings. Prism resolves an IDialogWindow from the
        // container and applies the style set by the view's Dialog.WindowStyle attached property,
        // and neither happens in this stub.
        var window = new Window
        {
            Content = content,
            DataContext = viewModel,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        if (owner != null && !ReferenceEquals(owner, window)) window.Owner = owner;

        IDialogResult result = null;
        Action<IDialogResult> requestClose = r =>
        {
            result = r;
            window.Close();
        };
        viewModel.RequestClose += requestClose;
        window.Closing += (_, e) => e.Cancel = !viewModel.CanCloseDialog();
        window.Closed += (_, _) =>
        {
            viewModel.RequestClose -= requestClose;
            viewModel.OnDialogClosed();
            callback?.Invoke(result ?? new DialogResult());
            window.Content = null;
        };

        viewModel.OnDialogOpened(parameters);
        // The title is the view model's, once OnDialogOpened has set it from the parameters.
        window.SetBinding(Window.TitleProperty, nameof(IDialogAware.Title));
        if (modal) window.ShowDialog();
        else window.Show();
    }
}
