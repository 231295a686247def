// Stand-in for WPF-UI: namespace markers, so that every namespace the add-in imports exists.
namespace Wpf.Ui { internal static class NamespaceMarker { } }
namespace Wpf.Ui.Controls { internal static class NamespaceMarker { } }
namespace Wpf.Ui.Extensions { internal static class NamespaceMarker { } }
namespace Wpf.Ui.Appearance { internal static class NamespaceMarker { } }


namespace Wpf.Ui.Animations { internal static class NamespaceMarker { } }
