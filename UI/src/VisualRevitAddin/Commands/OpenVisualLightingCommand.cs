using Autodesk.Revit.Attributes;
using Nice3point.Revit.Toolkit.External;

namespace VisualRevitAddin.Commands;

/// <summary>The ribbon's Visual Lighting button: opens the add-in's window.</summary>
[Transaction(TransactionMode.Manual)]
public class OpenVisualLightingCommand : ExternalCommand
{
    public override void Execute() => Host.GetService<AddinShell>().Open(UiApplication.MainWindowHandle);
}
