namespace UI.VisualLighting.Shell;

/// <summary>The pages the shell's sidebar reaches.</summary>
public enum ShellPage
{
    Export = 0,
    Project = 1,
    Account = 2,
    Settings = 3,
    BridgeManager = 4,
    Log = 5
}
