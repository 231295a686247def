namespace UIToolbars;

/// <summary>
/// Names of the views the side button bar and settings navigate the "Main" region to. Callers
/// take them with <c>nameof(Views.X)</c>; each is the name the view is registered for navigation
/// under (ButtonModule, and UIDrawing.MainModule for DesignerView and SymbolDesignerView).
/// </summary>
public static class Views
{
    public const string DesignerView = nameof(DesignerView);
    public const string SymbolDesignerView = nameof(SymbolDesignerView);
    public const string ProductScheduleView = nameof(ProductScheduleView);
    public const string GridScheduleView = nameof(GridScheduleView);
    public const string MaterialScheduleView = nameof(MaterialScheduleView);
    public const string PowerSchedule = nameof(PowerSchedule);
    public const string SceneView = nameof(SceneView);
    public const string DebugView = nameof(DebugView);
    public const string HelpView = nameof(HelpView);
    public const string Settings = nameof(Settings);
    public const string HotkeySettingsView = nameof(HotkeySettingsView);
}
