/*
 * Lets the user pick a mesh's Revit material, by Guid, from every entity sorted by display text,
 * and edit the chosen material's visual reflectance in a nested view. Entities must be set before
 * SetPropertyInfo. When the mesh already has an override material, the whole view is collapsed
 * instead. Choosing an item that is not the placeholder passes its Guid to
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
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for RevitMaterialProperty.xaml
    /// </summary>
    public partial class RevitMaterialProperty : BasePropertyView
    {
        public List<BaseEntity> Entities { get; set; } = new List<BaseEntity>();
        public BindingList<DisplayItem> Items { get; set; } = new BindingList<DisplayItem>();
        private DisplayItem fieldValue;

        public RevitMaterialProperty()
        {
            InitializeComponent();
        }

        public bool IsEditable { get; set; }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
                return;

            DataContext = this;

            // First throws if GetPropertyContainers yields nothing. Only the first container's
            // parent is checked, and a parent that is not a mesh skips the check.
            var mesh = PropertyInfo.GetPropertyContainers().First().Parent as DomainData.DrawingEntity.Mesh;
            if (mesh != null && mesh.OverrideMaterialId!=Guid.Empty)
            {
                // The return leaves Items and fieldValue as they were.
                this.Visibility = Visibility.Collapsed;
                return;
            }

            if (PropertyInfo.OriginalValue is Guid value)
            {
                List<DisplayItem> itemsList = new List<DisplayItem>();
                if (PropertyInfo.HasMixedValues())
                {
                    // Mixed selections get a placeholder row with a null Guid, which the
                    // SelectedValue setter ignores. No reflectance editor is set up in this case.
                    itemsList.Add(new DisplayItem(MixedValues, null));
                    fieldValue = itemsList[0];
                }
                else
                {
                    var selectedEntity = Entities.FirstOrDefault(x => x.Id == value);
                    // Only Revit Material entities get the nested editor. Any other match, or no
                    // match, leaves materialEdit as it was.
                    if (selectedEntity is DomainData.Entity.RevitProperties.Material selectedMaterial)
                    {
                        var pi = new PropertyInfo()
                        {
                            Name = "Material",
                            OriginalValue = selectedMaterial.VisualReflectance,
                            RenderType = typeof(VisualReflectanceProperty),
                            ReadOnly = false
                        };
                        pi.Parent = PropertyInfo.Parent;

                        var propDesc = TypeDescriptor.GetProperties(selectedMaterial)["VisualReflectance"];
                                                
                        if (propDesc != null)
                        {
                            pi.AddToPropertyList(propDesc, selectedMaterial);
                        }
                        
                        materialEdit.SetPropertyInfo(pi);
                    }
                }

                // Unlike the override list, there is no None entry and no swap filtering: every
                // entity is offered, ordered by ToString.
                foreach (var entity in Entities.OrderBy(x=>x.ToString()))
                {
                    itemsList.Add(new DisplayItem(entity.ToString() ?? "", entity.Id));
                    // Guids are matched by their string form, and the match becomes the initial
                    // selection.
                    if (PropertyInfo.OriginalValue.ToString() == entity.Id.ToString())
                    {
                        fieldValue = itemsList.Last();
                    }
                }                
                Items = new BindingList<DisplayItem>(itemsList);
                // Resetting to null before reassigning forces WPF to re-read Items and
                // SelectedValue. Assigning the same DataContext again raises no change.
                DataContext = null;
                DataContext = this;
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
