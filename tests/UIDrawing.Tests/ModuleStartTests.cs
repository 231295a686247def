using Prism.Ioc;
using UIDrawing.SymbolDesigner;
using UIDrawing.SymbolDesigner.Tree;

namespace UIDrawing.Tests;

/// <summary>
/// The designer's start: MainModule makes the symbol designer view before ButtonModule registers the
/// SymbolTreeViewModel its view model asks for, so the container builds that unregistered class, as Prism's does.
/// (SymbolDesignerViewModel needs WPF; the symbol tree panel's view model asks for the same argument.)
/// </summary>
public class ModuleStartTests
{
    [Fact]
    public void A_view_model_asking_for_the_unregistered_symbol_tree_is_built_with_one()
    {
        SymbolTreeViewModel.Active = null;
        var container = new ServiceCollectionContainerExtension();

        var vm = container.Resolve<SymbolTreePanelViewModel>();

        Assert.NotNull(vm.TreeVM);
    }
}
