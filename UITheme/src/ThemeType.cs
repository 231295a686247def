/*
 * Two theme choices with fixed numeric values 0 and 1.
 */
namespace UITheme;

public enum ThemeType
{
    Light = 0,
    Dark = 1,
}
