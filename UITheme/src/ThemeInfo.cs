using System.Windows;

// The default styles of the themed controls (those that override DefaultStyleKey) are in
// Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
