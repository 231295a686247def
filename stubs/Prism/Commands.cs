// Stand-in for Prism's commands (Prism.Commands): DelegateCommand and DelegateCommand<T>, with
// ObservesProperty and ObservesCanExecute re-raising CanExecuteChanged when the watched property changes.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands;

public abstract class DelegateCommandBase : ICommand
{
    private readonly SynchronizationContext syncContext = SynchronizationContext.Current;
    private readonly HashSet<string> observed = new();

    public event EventHandler CanExecuteChanged;

    public void RaiseCanExecuteChanged() => OnCanExecuteChanged();

    protected virtual void OnCanExecuteChanged()
    {
        var handler = CanExecuteChanged;
        if (handler == null) return;
        if (syncContext != null && syncContext != SynchronizationContext.Current)
            syncContext.Post(_ => handler(this, EventArgs.Empty), null);
        else
            handler(this, EventArgs.Empty);
    }

    bool ICommand.CanExecute(object parameter) => CanExecute(parameter);
    void ICommand.Execute(object parameter) => Execute(parameter);

    protected abstract bool CanExecute(object parameter);
    protected abstract void Execute(object parameter);

    /// <summary>Watches the property the expression names (e.g. () => Vm.Name) on its owner.</summary>
    protected internal void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
    {
        var key = propertyExpression.ToString();
        if (!observed.Add(key)) throw new ArgumentException($"{key} is already being observed.");
        // Only the owner object found at this call is watched. For a chain such as () => A.B.C,
        // this stub listens on A.B as it is now. Prism's ObservesProperty follows every link of
        // the chain and re-attaches when an intermediate object changes.
        if (propertyExpression.Body is not MemberExpression member) throw new NotSupportedException("Only property expressions are supported.");
        var ownerExpression = member.Expression;
        var owner = ownerExpression == null ? null : Expression.Lambda(ownerExpression).Compile().DynamicInvoke();
        if (owner is INotifyPropertyChanged inpc)
        {
            var name = member.Member.Name;
            inpc.PropertyChanged += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) RaiseCanExecuteChanged();
            };
        }
    }
}

public class DelegateCommand : DelegateCommandBase
{
    private readonly Action executeMethod;
    private Func<bool> canExecuteMethod;

    public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        this.canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute() => executeMethod();
    public bool CanExecute() => canExecuteMethod();

    protected override void Execute(object parameter) => Execute();
    protected override bool CanExecute(object parameter) => CanExecute();

    public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
    {
        canExecuteMethod = canExecuteExpression.Compile();
        ObservesPropertyInternal(canExecuteExpression);
        return this;
    }
}

public class DelegateCommand<T> : DelegateCommandBase
{
    private readonly Action<T> executeMethod;
    private Func<T, bool> canExecuteMethod;

    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        this.canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute(T parameter) => executeMethod(parameter);
    public bool CanExecute(T parameter) => canExecuteMethod(parameter);

    protected override void Execute(object parameter) => Execute(Convert(parameter));
    protected override bool CanExecute(object parameter) => CanExecute(Convert(parameter));

    /// <summary>
    /// Prism casts the parameter straight to T. This stub converts it instead: null gives default,
    /// and another type goes through ChangeType, so a string "5" becomes 5 for an int T.
    /// </summary>
    private static T Convert(object parameter)
    {
        if (parameter == null) return default;
        if (parameter is T t) return t;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)System.Convert.ChangeType(parameter, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
    {
        ObservesPropertyInternal(propertyExpression);
        return this;
    }

    public DelegateCommand<T> ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
    {
        var compiled = canExecuteExpression.Compile();
        canExecuteMethod = _ => compiled();
        ObservesPropertyInternal(canExecuteExpression);
        return this;
    }
}
