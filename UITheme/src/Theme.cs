/*
 * Holds the application's color palette as brushes in a per-thread ResourceDictionary keyed by
 * ThemeResourceKey names. The ResourceDictionary property creates the dictionary on first use and
 * fills it for the current ThemeType, which defaults to Dark. LoadThemeType switches the palette
 * by overwriting each entry through SetResource. GetResource reads an entry back by its enum key
 * and returns null when the entry is absent. ColorFromHex turns the hex strings used in the
 * palettes into Color values.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace UITheme
{
    
    public static class Theme
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary, which starts as null on every thread.
        /// That is why the dictionary is created lazily in the getter rather than in an
        /// initializer.
        /// </summary>
        [ThreadStatic] private static ResourceDictionary? resourceDictionary;

        /// <summary>
        /// Shared by all threads. It decides which palette a thread's dictionary receives when
        /// first created, and every LoadThemeType call updates it.
        /// </summary>
        public static ThemeType ThemeType { get; set; } = ThemeType.Dark;

        internal static ResourceDictionary ResourceDictionary
        {
            get
            {
                if (resourceDictionary is not null)
                    return resourceDictionary;
                // The field must be assigned before LoadThemeType runs, because each SetResource
                // call reads this property again. With the field still null, that would re-enter
                // this branch without end.
                resourceDictionary = [];
                LoadThemeType(ThemeType);
                return resourceDictionary;
            }
        }
        public static void LoadThemeType(ThemeType type)
        {
            // Assigned first so that, when this is the first call on a thread and SetResource
            // triggers lazy creation, the nested load uses this same type. The outer load then
            // writes the same values again.
            ThemeType = type;
            // Both branches write the same 23 keys, so switching themes replaces every entry
            // instead of leaving the old palette's colors behind. A ThemeType value other than
            // Light or Dark only records the type and leaves the dictionary unchanged.
            if (type == ThemeType.Light)
            {
                // Keys are the enum member names as strings, such as "PanelBackground", which is
                // what GetResource looks up. Each call builds a new SolidColorBrush, so brushes
                // from a previous load are replaced, not recolored.
                SetResource(ThemeResourceKey.PanelBackground.ToString(), new SolidColorBrush(ColorFromHex("#dadada")));
                SetResource(ThemeResourceKey.ToolbarBackground.ToString(), new SolidColorBrush(ColorFromHex("#dadada")));

                SetResource(ThemeResourceKey.NormalText.ToString(), new SolidColorBrush(ColorFromHex("#303030")));
                SetResource(ThemeResourceKey.DisabledText.ToString(), new SolidColorBrush(ColorFromHex("#959595")));
                SetResource(ThemeResourceKey.AccentText.ToString(), new SolidColorBrush(ColorFromHex("#0061ab")));

                SetResource(ThemeResourceKey.ButtonBackground.ToString(), new SolidColorBrush(ColorFromHex("#bababa")));
                SetResource(ThemeResourceKey.ToggleBackground.ToString(), new SolidColorBrush(ColorFromHex("#a2a2a2")));

                SetResource(ThemeResourceKey.ButtonBackgroundPressed.ToString(), new SolidColorBrush(ColorFromHex("#fefefe")));

                SetResource(ThemeResourceKey.Border.ToString(), new SolidColorBrush(ColorFromHex("#ffffff")));
                SetResource(ThemeResourceKey.InternalBorder.ToString(), new SolidColorBrush(ColorFromHex("#d4d4d4")));

                SetResource(ThemeResourceKey.ErrorText.ToString(), new SolidColorBrush(ColorFromHex("#BE2434")));
                SetResource(ThemeResourceKey.ErrorBackground.ToString(), new SolidColorBrush(ColorFromHex("#EFDDDD")));

                SetResource(ThemeResourceKey.WarningText.ToString(), new SolidColorBrush(ColorFromHex("#934B00")));
                SetResource(ThemeResourceKey.AccentColor.ToString(), new SolidColorBrush(ColorFromHex("#0061ab")));
                SetResource(ThemeResourceKey.AccentColorHover.ToString(), new SolidColorBrush(ColorFromHex("#004d87")));

                SetResource(ThemeResourceKey.InputBackground.ToString(), new SolidColorBrush(ColorFromHex("#ffffff")));
                SetResource(ThemeResourceKey.IconColor.ToString(), new SolidColorBrush(ColorFromHex("#303030")));
                SetResource(ThemeResourceKey.ActiveTabBackground.ToString(), new SolidColorBrush(ColorFromHex("#f7f7f7")));
                SetResource(ThemeResourceKey.AlternateRowBackground.ToString(), new SolidColorBrush(ColorFromHex("#e8e8e8")));
                SetResource(ThemeResourceKey.TextboxBorder.ToString(), new SolidColorBrush(ColorFromHex("#C7C7C7")));
                SetResource(ThemeResourceKey.TextboxBackground.ToString(), new SolidColorBrush(ColorFromHex("#EDEDED")));
                // The color converter expands the three-digit form, so "#FFF" is opaque white.
                SetResource(ThemeResourceKey.TextboxBackgroundHover.ToString(), new SolidColorBrush(ColorFromHex("#FFF")));
                SetResource(ThemeResourceKey.TextboxBackgroundFocus.ToString(), new SolidColorBrush(ColorFromHex("#f1f1f1")));
            }
            else if (type == ThemeType.Dark)
            {
                SetResource(ThemeResourceKey.PanelBackground.ToString(), new SolidColorBrush(ColorFromHex("#2e2e2e")));
                SetResource(ThemeResourceKey.ToolbarBackground.ToString(), new SolidColorBrush(ColorFromHex("#2e2e2e")));

                SetResource(ThemeResourceKey.NormalText.ToString(), new SolidColorBrush(ColorFromHex("#f1f1f1")));
                SetResource(ThemeResourceKey.DisabledText.ToString(), new SolidColorBrush(ColorFromHex("#959595")));
                SetResource(ThemeResourceKey.AccentText.ToString(), new SolidColorBrush(ColorFromHex("#66CEFF")));

                SetResource(ThemeResourceKey.ButtonBackground.ToString(), new SolidColorBrush(ColorFromHex("#3a3a3a")));
                SetResource(ThemeResourceKey.ToggleBackground.ToString(), new SolidColorBrush(ColorFromHex("#515151")));

                SetResource(ThemeResourceKey.ButtonBackgroundPressed.ToString(), new SolidColorBrush(ColorFromHex("#202020")));

                SetResource(ThemeResourceKey.Border.ToString(), new SolidColorBrush(ColorFromHex("#000000")));
                SetResource(ThemeResourceKey.InternalBorder.ToString(), new SolidColorBrush(ColorFromHex("#1E1E1E")));

                SetResource(ThemeResourceKey.ErrorText.ToString(), new SolidColorBrush(ColorFromHex("#BE2434")));
                SetResource(ThemeResourceKey.ErrorBackground.ToString(), new SolidColorBrush(ColorFromHex("#EFDDDD")));

                SetResource(ThemeResourceKey.WarningText.ToString(), new SolidColorBrush(ColorFromHex("#F99D30")));
                SetResource(ThemeResourceKey.AccentColor.ToString(), new SolidColorBrush(ColorFromHex("#66CEFF")));
                SetResource(ThemeResourceKey.AccentColorHover.ToString(), new SolidColorBrush(ColorFromHex("#9de0ff")));

                SetResource(ThemeResourceKey.InputBackground.ToString(), new SolidColorBrush(ColorFromHex("#242424")));
                SetResource(ThemeResourceKey.IconColor.ToString(), new SolidColorBrush(ColorFromHex("#f1f1f1")));
                SetResource(ThemeResourceKey.ActiveTabBackground.ToString(), new SolidColorBrush(ColorFromHex("#4A4A4A")));
                SetResource(ThemeResourceKey.AlternateRowBackground.ToString(), new SolidColorBrush(ColorFromHex("#282828")));
                SetResource(ThemeResourceKey.TextboxBorder.ToString(), new SolidColorBrush(ColorFromHex("#979797")));
                SetResource(ThemeResourceKey.TextboxBackground.ToString(), new SolidColorBrush(ColorFromHex("#2e2e2e")));
                SetResource(ThemeResourceKey.TextboxBackgroundHover.ToString(), new SolidColorBrush(ColorFromHex("#5a5a5a")));
                SetResource(ThemeResourceKey.TextboxBackgroundFocus.ToString(), new SolidColorBrush(ColorFromHex("#414141")));
            }
        }

        public static object? GetResource(ThemeResourceKey resourceKey)
        {
            // Checks for the key first, so an unknown key yields null rather than going through
            // the indexer. Reading the property also creates and fills the dictionary the first
            // time it is used on a thread.
            if (!ResourceDictionary.Contains(resourceKey.ToString()))
                return null;
            return ResourceDictionary[resourceKey.ToString()];
        }

        /// <summary>
        /// The indexer adds a new entry or overwrites an existing one with the same key, so
        /// repeated loads never fail on duplicates.
        /// </summary>
        internal static void SetResource(object key, object resource) => ResourceDictionary[key] = resource;

        /// <summary>
        /// Any result of ConvertFromString that is not a Color becomes Colors.Transparent.
        /// Six-digit strings give fully opaque colors; for example, "#dadada" becomes alpha 255
        /// with red, green and blue each 218.
        /// </summary>
        internal static Color ColorFromHex(string colorHex) => ColorConverter.ConvertFromString(colorHex) is Color col ? col : Colors.Transparent;


        /// <summary>
        /// Replaces the styles.resources dictionary with the one referenced.
        /// </summary>
        /// <param name="newDictionaryUri">Newly referenced styles.resources.</param>
        private static void ReplaceResourceDictionary(string newDictionaryUri)
        {
            var resources = new ResourceDictionary
            {
                Source = new Uri(newDictionaryUri, UriKind.RelativeOrAbsolute)
            };
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            mergedDictionaries.Clear();
            mergedDictionaries.Add(resources);
        }
    }
}
