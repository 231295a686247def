/*
 * Builds a drop-down of material entities, identified by Guid, for a mesh's override material,
 * plus an embedded reflectance editor for the chosen material. Entities and SwapLogic must be set
 * before SetPropertyInfo, which reads both to fill Items and pick fieldValue. The list starts with
 * a mixed-values placeholder when selections differ, then a None entry, then each entity SwapLogic
 * allows. Picking an item through the bound SelectedValue passes its Guid to
 * PropertyInfo.UpdateValue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainLogic.Services;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for OverrideMaterialProperty.xaml
    /// </summary>
    public partial class OverrideMaterialProperty : BasePropertyView
    {
        public List<BaseEntity> Entities { get; set; } = new List<BaseEntity>();
        public BindingList<DisplayItem> Items { get; set; } = new BindingList<DisplayItem>();
        private DisplayItem fieldValue;
        public OverrideMaterialProperty()
        {
            this.InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
                return;

            DataContext = this;

            if (PropertyInfo.OriginalValue is Guid value)
            {
                List<DisplayItem> itemsList = new List<DisplayItem>();
                if (PropertyInfo.HasMixedValues())
                {
                    // The placeholder carries a null Guid, so the SelectedValue setter ignores it
                    // if it is chosen.
                    itemsList.Add(new DisplayItem(MixedValues, null));
                    fieldValue = itemsList[0];
                }
                else if(value == Guid.Empty)
                {
                    // An empty Guid means no override is set, so the reflectance editor and its
                    // label are hidden.
                    materialEdit.Visibility = Visibility.Collapsed;
                    materialLabel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    var selectedEntity = Entities.FirstOrDefault(x => x.Id == value);
                    if (selectedEntity is IMaterial selectedMaterial)
                    {
                        // Wraps the material's VisualReflectance in a separate PropertyInfo so
                        // that materialEdit shows the reflectance rather than the Guid.
                        var pi = new PropertyInfo()
                        {
                            Name = "Material",
                            OriginalValue = selectedMaterial.VisualReflectance,
                            RenderType = typeof(VisualReflectanceProperty),
                            ReadOnly = false
                        };
                        pi.Parent = PropertyInfo.Parent;

                        // The lookup by name yields null if the material type has no
                        // VisualReflectance property. In that case nothing is added to the new
                        // PropertyInfo's list.
                        var propDesc = TypeDescriptor.GetProperties(selectedMaterial)["VisualReflectance"];

                        if (propDesc != null)
                        {
                            pi.AddToPropertyList(propDesc, selectedMaterial);
                        }
                        materialEdit.SetPropertyInfo(pi);
                    }

                    // Revit materials still show their reflectance, but the editor is disabled and
                    // the label hidden.
                    if (selectedEntity is DomainData.Entity.RevitProperties.Material)
                    {
                        materialLabel.Visibility = Visibility.Collapsed;
                        materialEdit.IsEnabled = false;
                    }
                }

                // The None entry maps to Guid.Empty, the same value that hides the editor above.
                itemsList.Add(new DisplayItem("None", Guid.Empty));
                foreach (var entity in Entities)
                {
                    var mesh = PropertyInfo.SourceObject as DomainData.DrawingEntity.Mesh;
                    if (mesh != null && SwapLogic != null)
                    {
                        // Swaps are checked from the current override when there is one, otherwise
                        // from the mesh's Revit material. Entities the check rejects are left out
                        // of the list.
                        if (mesh.OverrideMaterialId != Guid.Empty && !CanChange(mesh.OverrideMaterialId, entity.Id))
                            continue;

                        if (mesh.OverrideMaterialId == Guid.Empty && !CanChange(mesh.RevitMaterialId, entity.Id))
                            continue;
                    }

                    itemsList.Add(new DisplayItem(entity.ToString() ?? "", entity.Id));
                    // Guids are matched by their string form, and the matching entry becomes the
                    // initial selection.
                    if(PropertyInfo.OriginalValue.ToString() == entity.Id.ToString())
                    {
                        fieldValue = itemsList.Last();
                    }
                }

                Items = new BindingList<DisplayItem>(itemsList);
            }
        }

        public DisplayItem SelectedValue
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && Items.Count > 0)
                    return Items[0];
                else
                    return fieldValue;
            }
            set
            {
                if(value != null)
                {
                    if (value.Value != null)
                    {
                        fieldValue = value;
                        PropertyInfo?.UpdateValue(value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when no SwapLogic is set; otherwise AllowChange decides.
        /// </summary>
        private bool CanChange(Guid fromId, Guid toId)
        {
            if (SwapLogic == null)
                return true;

            return SwapLogic.AllowChange(fromId, toId);
        }
        public MaterialsSwapLogic SwapLogic { get; set; }
        public class DisplayItem
        {
            public DisplayItem(string name, Guid? value)
            {
                this.DisplayName = name;
                Value = value;
            }

            public Guid? Value { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
