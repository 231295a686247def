/*
 * Lets the user pick a luminaire product for a Guid property and shows that product's photometric
 * data, image, cut sheet and website. SetPropertyInfo builds Items from Luminaires, leaving out
 * products with a RevitLuminaire property and sorting by label. A mixed-values entry leads the
 * list when the objects disagree, and the entry matching the original Id is remembered. The
 * pass-through properties read their data from that remembered entry, and SelectedValue sends a
 * newly picked product's Id to UpdateValue. Luminaires must be filled before SetPropertyInfo runs.
 */
using DomainData.Calc;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for LuminaireProperty.xaml
    /// </summary>
    public partial class LuminaireProperty : BasePropertyView
    {
        public List<BaseProductDefinition> Luminaires { get; set; } = [];

        public BindingList<DisplayItem> Items { get; set; } = [];

        private DisplayItem? fieldValue;

        public LuminaireProperty()
        {
            InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }
            DataContext = this;

            if (PropertyInfo.OriginalValue is Guid)
            {

                var uIdentifier = (Guid)PropertyInfo.OriginalValue;

                var itemsList = new List<DisplayItem>();
                if (PropertyInfo.HasMixedValues())
                {
                    // A DisplayItem built from null keeps its "..." texts and a null Value, so the
                    // setter ignores it.
                    itemsList.Add(new DisplayItem(null));
                    fieldValue = itemsList[0];
                }

                foreach (var item in Luminaires.Where(x => !x.HasProperty<DomainData.Entity.Products.Luminaire.RevitLuminaire>()).OrderBy(x => x.Label))
                {
                    itemsList.Add(new DisplayItem(item));
                    if (PropertyInfo.OriginalValue.ToString() == item.Id.ToString())
                    {
                        fieldValue = itemsList.Last();
                    }
                }
                // A current product left out by the filter above is appended so it still shows as
                // selected; when values are mixed, fieldValue is already the placeholder and this
                // is skipped.
                if (fieldValue is null)
                {
                    var lumMatch = Luminaires.FirstOrDefault(x => x.Id == uIdentifier);
                    if (lumMatch != null)
                    {
                        itemsList.Add(new DisplayItem(lumMatch));
                        fieldValue = itemsList.Last();
                    }
                }
                Items = new BindingList<DisplayItem>(itemsList);
            }
        }

        /// <summary>
        /// These follow fieldValue, which the setter changes, not the placeholder SelectedValue
        /// returns while values are mixed.
        /// </summary>
        public CandelaData? CandelaData
        {
            get => fieldValue?.CandelaData;
        }

        public string? ImagePath
        {
            get => fieldValue?.ImagePath;
        }

        public string? CutsheetPath
        {
            get => fieldValue?.CutsheetPath;
        }

        public string? Website
        {
            get => fieldValue?.Website;
        }

        public DisplayItem? SelectedValue
        {
            get
            {
                if (PropertyInfo is not null && PropertyInfo.HasMixedValues() && Items.Count > 0)
                {
                    return Items[0];
                }
                return fieldValue;
            }
            set
            {
                if (value is not null && value.Value != null)
                {
                    fieldValue = value;
                    // Passes the product's Id, not the product, since the property holds a Guid.
                    PropertyInfo?.UpdateValue(value.Value.Id);

                }
            }
        }

        public class DisplayItem
        {
            public string Label { get; set; } = "...";
            public string Catalog { get; set; } = "...";
            public string Manufacturer { get; set; } = "...";
            /// <summary>
            /// Copies the product's details into the item when it is built; a null product keeps
            /// the "..." texts and null data.
            /// </summary>
            public DisplayItem(BaseProductDefinition? value)
            {
                if (value != null)
                {
                    Label = value.Label;
                    Value = value;
                    Catalog = value.Catalog;
                    Manufacturer = value.Manufacturer;
                    // Null unless the product carries IES photometric data.
                    CandelaData = value.GetProperty<IesPhotometricData>()?.CandelaData;
                    ImagePath = value.ProductImage?.SourcePath;
                    CutsheetPath = value.SpecSheetFile?.SourcePath;
                    // An empty URL becomes null, so bindings see no website rather than an empty
                    // one.
                    Website = string.IsNullOrEmpty(value.WebsiteURL) ? null : value.WebsiteURL;
                }

            }
            public BaseProductDefinition? Value { get; set; }
            public CandelaData? CandelaData { get; set; }
            public string? ImagePath { get; set; }
            public string? CutsheetPath { get; set; }
            public string? Website { get; set; }
        }

        /// <summary>
        /// Opens the path or URL held in the button's Tag with its default shell handler; launch
        /// errors are caught and ignored, leaving the panel as it was.
        /// </summary>
        private void OnImageButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.Tag is string value && !string.IsNullOrWhiteSpace(value))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = value,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {

                    }
                }
            }
        }
    }
}
