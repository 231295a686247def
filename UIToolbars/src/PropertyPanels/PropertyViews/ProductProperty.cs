/*
 * Presents a product property as a list of product definitions sorted by label, each row showing
 * label, catalog and manufacturer. Luminaires must be filled before SetPropertyInfo, which builds
 * Items and marks the entry whose Id matches the current product. Setting SelectedValue passes the
 * chosen definition to PropertyInfo.UpdateValue.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DomainData.Entity.Products;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for ProductProperty.xaml
    /// </summary>
    public partial class ProductProperty : BasePropertyView
    {
        public List<BaseProductDefinition> Luminaires { get; set; } = new List<BaseProductDefinition>();
        public BindingList<DisplayItem> Items { get; set; } = new BindingList<DisplayItem>();
        private DisplayItem fieldValue;
        public ProductProperty()
        {
            InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
                return;

            // Clearing DataContext here and reassigning it at the end makes WPF rebind. Setting it
            // to the same object again raises no change, and Items is replaced in between.
            DataContext = null;

            if (PropertyInfo.OriginalValue is BaseProductDefinition value)
            {
                List<DisplayItem> itemsList = new List<DisplayItem>();
                if (PropertyInfo.HasMixedValues())
                {
                    // A null definition keeps the "..." defaults, which produces the mixed-values
                    // row. Its null Value makes the SelectedValue setter ignore it.
                    itemsList.Add(new DisplayItem(null));
                    fieldValue = itemsList[0];
                }

                foreach (var entity in Luminaires.OrderBy(x => x.Label))
                {
                    itemsList.Add(new DisplayItem(entity));
                    // Matching by Id rather than by reference finds the current product even when
                    // the list holds a different instance.
                    if(PropertyInfo.OriginalValue is BaseProductDefinition p && p.Id == entity.Id)
                    {
                        fieldValue = itemsList.Last();
                    }
                }

                Items = new BindingList<DisplayItem>(itemsList);
            }

            DataContext = this;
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
                if (value != null && value.Value != null)
                {
                    fieldValue = value;
                    PropertyInfo?.UpdateValue(value.Value);
                }
            }
        }
        public class DisplayItem
        {
            public DisplayItem(BaseProductDefinition value)
            {
                // Null input leaves Value null and all three texts at their "..." defaults.
                if (value != null)
                {
                    this.Label = value.Label;
                    Value = value;
                    Catalog = value.Catalog;
                    Manufacturer = value.Manufacturer;
                }
            }

            public BaseProductDefinition Value { get; set; }
            public string Label { get; set; } = "...";
            public string Catalog { get; set; } = "...";
            public string Manufacturer { get; set; } = "...";
        }
    }
}
