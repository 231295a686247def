using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Base of every command property sheet. The command-properties panel shows the browsable
/// properties of the derived class and listens to PropertyChanged to rebuild itself.
/// </summary>
public class BaseCmdProperties : INotifyPropertyChanged
{
    [Browsable(false)]
    public string Name { get; set; }

    public BaseCmdProperties(string name)
    {
        Name = name;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
