using DomainData.Entity.Products;
using Prism.Commands;
using Prism.Mvvm;
using UIToolbars.ShapeTransformInput;

namespace UIToolbars.SymbolProperties
{
    /// <summary>
    /// One component in the symbol properties panel: its name, the shape inputs of its shading
    /// system and of its photometry (either may be missing), and the sub-product it belongs to.
    /// </summary>
    public class ComponentGroupViewModel : BindableBase
    {
        private DelegateCommand? changeIesCommand;

        public ComponentGroupViewModel(string name, ShapeTransformInputViewModel? shadingSystem, ShapeTransformInputViewModel? photometry, SubProduct? subProduct)
        {
            Name = name;
            ShadingSystem = shadingSystem;
            Photometry = photometry;
            SubProduct = subProduct;
        }

        public string Name { get; }
        public ShapeTransformInputViewModel? ShadingSystem { get; }
        public ShapeTransformInputViewModel? Photometry { get; }
        public SubProduct? SubProduct { get; }

        public bool HasShadingSystem => ShadingSystem != null;
        public bool HasPhotometry => Photometry != null;

        /// <summary>Opens the product search to replace this component's IES file; null when it has no photometry.</summary>
        public DelegateCommand? ChangeIesCommand
        {
            get => changeIesCommand;
            set => SetProperty(ref changeIesCommand, value);
        }
    }
}
