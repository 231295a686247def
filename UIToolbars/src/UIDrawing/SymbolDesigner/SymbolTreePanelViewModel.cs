using Prism.Mvvm;
using UIDrawing.SymbolDesigner.Tree;

namespace UIDrawing.SymbolDesigner;

public class SymbolTreePanelViewModel : BindableBase
{
    /// <summary>
    /// The tree view model the view binds to.
    /// </summary>
    public SymbolTreeViewModel TreeVM { get; }

    /// <summary>
    /// When Active is non-null, the injected treeVM is ignored, even if the two differ.
    /// </summary>
    public SymbolTreePanelViewModel(SymbolTreeViewModel treeVM)
    {
        // Prefer the singleton active VM; fall back to constructor-injected one.
        TreeVM = SymbolTreeViewModel.Active ?? treeVM;
    }
}
