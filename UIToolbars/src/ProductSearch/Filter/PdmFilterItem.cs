/*
 * Models one filter category and its options for the product search, with a label showing how many
 * options are checked. The constructor taking web filter values orders them, grouping sizes by
 * unit. It also subscribes to each option's PropertyChanged, so checking or unchecking an option
 * raises a DisplayName change on the category for bound views.
 */
using ProductSelection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Utilities.Strings;

namespace UIToolbars.ProductSearch.Filter
{
    public class PdmFilterItem : INotifyPropertyChanged
    {
        public string Name {  get; set; }
        public string Key { get; set; }
        public ObservableCollection<PdmFilterOption> Options { get; set; }

        /// <summary>
        /// Counts checked options. With Name "Color" and two checked it yields "Color (2)"; with
        /// none checked or Options null it yields the bare Name.
        /// </summary>
        public string DisplayName 
        { 
            get
            {
                int count = Options?.Count(x => x.IsChecked) ?? 0;
                if (count == 0)
                {
                    return Name;
                }
                else
                {
                    return $"{Name} ({count})";
                }
            }
        }

        public PdmFilterItem(string name, params string[] options)
        {
            Name = name;
            Options = new ObservableCollection<PdmFilterOption>();
            foreach (string o in options)
            {
                Options.Add(new PdmFilterOption(o));
            }
        }

        public PdmFilterItem(string name, WebFilterValue[] options)
        {
            Name = name;
            Options = new ObservableCollection<PdmFilterOption>();
            foreach (WebFilterValue o in OrderSizes(name, options))
            {
                var item = new PdmFilterOption(o);

                item.PropertyChanged += SubOptions_PropertyChanged;

                Options.Add(item);
            }
        }

        /// <summary>
        /// Any property change on an option, not just IsChecked, is reported as a DisplayName
        /// change, since the checked count may have shifted.
        /// </summary>
        private void SubOptions_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }

        /// <summary>
        /// For the "Size" category, values are grouped by case-sensitive substring: "IN" first,
        /// then other values containing "x", then "FT". Each group is sorted with
        /// CompoundStringCompare, and the rest follow in arrival order. For example, "6FT", "2IN",
        /// "10x20" becomes "2IN", "10x20", "6FT".
        /// </summary>
        private static WebFilterValue[] OrderSizes(string name, WebFilterValue[] options)
        {
            if (name == "Size")
            {
                WebFilterValue[] ins = options.Where(x => x.Name.Contains("IN")).OrderBy(x => x.Name, new CompoundStringCompare()).ToArray();
                WebFilterValue[] mms = options.Where(x => !x.Name.Contains("IN") && x.Name.Contains("x")).OrderBy(x => x.Name, new CompoundStringCompare()).ToArray();
                WebFilterValue[] fts = options.Where(x => x.Name.Contains("FT")).OrderBy(x => x.Name, new CompoundStringCompare()).ToArray();
                WebFilterValue[] others = options.Except(ins).Except(mms).Except(fts).ToArray();

                List<WebFilterValue> result = [];
                result.AddRange(ins);
                result.AddRange(mms);
                result.AddRange(fts);
                result.AddRange(others);
                return result.ToArray();
            }
            // Other categories keep the order the values arrived in.
            return options;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
