/*
 * Holds one filter value: its name, its result count and whether the user has checked it. A value
 * named "yes" in any letter case is shown as "Design Select" instead. Setting IsChecked raises
 * PropertyChanged so an owning filter item can update its label.
 */
using ProductSelection;
using System;
using System.ComponentModel;

namespace UIToolbars.ProductSearch.Filter
{
    public class PdmFilterOption : INotifyPropertyChanged
    {
        /// <summary>
        /// Null unless the value came from the web filter constructor with the name "yes".
        /// </summary>
        private readonly string overrideName;

        public string OptionName {  get; set; }
        public int Count { get; set; }
        public string DisplayNameAndNumber
        {
            get
            {
                // For example, a "yes" value with Count 5 reads "Design Select (5)".
                return $"{overrideName ?? OptionName} ({Count})";
            }
        }
        public string DisplayName
        {
            get
            {
                return overrideName ?? OptionName ?? "";
            }
        }

        private bool _isChecked;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public PdmFilterOption(string optionName)
        {
            OptionName = optionName;
        }

        public PdmFilterOption(WebFilterValue opt)
        {
            OptionName = opt.Name;
            Count = opt.Count;
            if (string.Equals(OptionName, "yes", StringComparison.OrdinalIgnoreCase))
            {
                overrideName = "Design Select";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
