/*
 * Edits a Guid property by picking one entity from a drop-down. SetPropertyInfo builds Items from
 * Entities sorted by their text, with a leading mixed-values entry when the objects disagree. It
 * also marks the entry whose Id matches the original value. Choosing an entry that has a Guid
 * passes that Guid to UpdateValue. Entities must be set before SetPropertyInfo runs.
 */
using DomainData.Entity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for GuidValueProperty.xaml
    /// </summary>
    public partial class GuidValueProperty : BasePropertyView
    {

        public List<BaseEntity> Entities { get; set; } = [];

        public BindingList<DisplayItem> Items { get; set; } = [];

        public GuidValueProperty()
        {
            InitializeComponent();
        }

        public bool IsReadOnly { get; set; }

        DisplayItem? fieldValue;

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }
            // Clearing first makes the later assignment of this a real change, so WPF rebinds to
            // the new Items list.
            DataContext = null;

            if (PropertyInfo.OriginalValue is Guid)
            {
                var uIdentifier = (Guid)PropertyInfo.OriginalValue;

                var itemsList = new List<DisplayItem>();
                if (PropertyInfo.HasMixedValues())
                {
                    // Its Value is null, so the SelectedValue setter ignores it and picking it
                    // writes nothing.
                    itemsList.Add(new DisplayItem(MixedValues, null));
                    fieldValue = itemsList[0];
                }

                foreach (var item in Entities.OrderBy(x => x.ToString()))
                {
                    itemsList.Add(new DisplayItem(item.ToString() ?? "", item.Id));
                    // Ids are compared as strings; if none matches, fieldValue keeps its earlier
                    // value.
                    if (PropertyInfo.OriginalValue.ToString() == item.Id.ToString())
                    {
                        fieldValue = itemsList.Last();
                    }
                }
                Items = new BindingList<DisplayItem>(itemsList);
            }
            DataContext = this;
        }

        public DisplayItem? SelectedValue
        {
            get
            {
                // While the objects disagree this always returns the placeholder, whatever was
                // picked.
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
                    PropertyInfo?.UpdateValue(value.Value);
                }
            }
        }

        public class DisplayItem(string name, Guid? value)
        {
            public Guid? Value { get; set; } = value;
            public string DisplayName { get; set; } = name;
        }
    }
}
