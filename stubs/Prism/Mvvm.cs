// Stand-in for Prism's MVVM helpers (Prism.Mvvm): BindableBase, ViewModelLocator.AutoWireViewModel and
// ViewModelLocationProvider (explicit view-to-view-model map, else the Views -> ViewModels naming convention).
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Prism.Mvvm;

public abstract class BindableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        onChanged?.Invoke();
        RaisePropertyChanged(propertyName);
        return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
}

public static class ViewModelLocationProvider
{
    private static readonly Dictionary<string, Type> typeMap = new();
    private static Func<Type, object> defaultFactory = Activator.CreateInstance;

    public static void Register<TView, TViewModel>() => typeMap[typeof(TView).ToString()] = typeof(TViewModel);
    public static void Register(string viewTypeName, Type viewModelType) => typeMap[viewTypeName] = viewModelType;
    public static void SetDefaultViewModelFactory(Func<Type, object> factory) => defaultFactory = factory;

    /// <summary>The mapped view model type, else Xxx.Views.NameView -> Xxx.ViewModels.NameViewModel in the view's assembly.</summary>
    public static Type GetViewModelType(Type viewType)
    {
        if (typeMap.TryGetValue(viewType.ToString(), out var mapped)) return mapped;
        var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
        var suffix = name.EndsWith("View") ? "Model" : "ViewModel";
        return viewType.Assembly.GetType(name + suffix);
    }

    public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
    {
        // Prism first consults factories registered for a view with Register(string,
        // Func<object>), which this stub lacks. Here only the type map and the naming convention
        // apply.
        var vmType = GetViewModelType(view.GetType());
        if (vmType == null) return;
        setDataContext(view, defaultFactory(vmType));
    }
}

public static class ViewModelLocator
{
    public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
        "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireChanged));

    public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);
    public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

    private static void OnAutoWireChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(d)) return;
        if ((bool?)e.NewValue == true)
            ViewModelLocationProvider.AutoWireViewModelChanged(d, (view, vm) =>
            {
                if (view is FrameworkElement fe) fe.DataContext = vm;
            });
    }
}
