namespace UITheme;

/// <summary>
/// The theme brushes. Theme stores each brush under its member name, and ThemeResourceExtension
/// looks it up the same way.
/// </summary>
public enum ThemeResourceKey
{
    PanelBackground,
    ToolbarBackground,
    NormalText,
    DisabledText,
    AccentText,
    ButtonBackground,
    ToggleBackground,
    ButtonBackgroundPressed,
    Border,
    InternalBorder,
    ErrorText,
    ErrorBackground,
    WarningText,
    AccentColor,
    AccentColorHover,
    InputBackground,
    IconColor,
    ActiveTabBackground,
    AlternateRowBackground,
    TextboxBorder,
    TextboxBackground,
    TextboxBackgroundHover,
    TextboxBackgroundFocus,
}
