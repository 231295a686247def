namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// A push button on a command property sheet. The panel shows Text and Tooltip and calls OnClick;
/// the command listens to Clicked.
/// </summary>
public class ButtonProperty
{
    public string Text { get; set; }
    public string Tooltip { get; set; }

    public event EventHandler Clicked;

    public void OnClick()
    {
        Clicked?.Invoke(this, EventArgs.Empty);
    }
}
