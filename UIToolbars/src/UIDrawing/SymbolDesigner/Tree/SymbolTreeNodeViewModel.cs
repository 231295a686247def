/*
 * One node of the symbol tree. It holds a display name, an icon resource key, the product property
 * it stands for and its child nodes, and it tracks selection and expansion with change
 * notification. Selected and Expanded are aliases of IsSelected and IsExpanded, so a binding to
 * either name reads the same state. IconKeyFor picks an icon key from a property's runtime type.
 */
using System.Collections.ObjectModel;
using DomainData.Entity.Products;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using Prism.Mvvm;

namespace UIDrawing.SymbolDesigner.Tree;

public class SymbolTreeNodeViewModel : BindableBase
{
    private bool _isSelected;
    /// <summary>
    /// Nodes start expanded, so a new tree shows all levels open.
    /// </summary>
    private bool _isExpanded = true;

    public ObservableCollection<SymbolTreeNodeViewModel> Children { get; } = new();

    public SymbolTreeNodeViewModel(string name, string iconResourceKey, BaseProductProperties backingProperty)
    {
        Name = name;
        IconResourceKey = iconResourceKey;
        BackingProperty = backingProperty;
    }

    public string Name { get; }
    public string IconResourceKey { get; }
    public BaseProductProperties BackingProperty { get; }
    /// <summary>
    /// The sub-product context actions are offered only for SubProduct nodes, and only while the
    /// Debug feature flag is on.
    /// </summary>
    public bool CanUseSubProductActions => BackingProperty is SubProduct && UICore.FeatureFlags.Debug;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns true only when the value really changes, so the Selected alias
            // is notified just then.
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(Selected));
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool Selected
    {
        get => IsSelected;
        set => IsSelected = value;
    }

    public bool Expanded
    {
        get => IsExpanded;
        set => IsExpanded = value;
    }

    public bool Visible => true;

    /// <summary>
    /// Arms are tried top to bottom and the first match wins. For example, a SubProduct named
    /// "Pole" gets Icon_streetlight-pole, and any other SubProduct gets Icon_streetlight-head. A
    /// null property gets Icon_schedule, and an unmatched type falls through to Icon_select.
    /// </summary>
    public static string IconKeyFor(BaseProductProperties property) => property switch
    {
        null => "Icon_schedule",
        PlaceholderLuminaire => "Icon_luminaire",
        RevitLuminaire => "Icon_revit",
        VisualLuminaire => "Icon_xray",
        RevitPhotometricData => "Icon_revit",
        BasePhotometricData => "Icon_luminaire",
        SubProduct sp => sp.Name == "Pole" ? "Icon_streetlight-pole" : "Icon_streetlight-head",
        AlternateProductOptions => "Icon_properties",
        _ => "Icon_select",
    };
}
