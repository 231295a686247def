/*
 * A bindable node of the brand tree. The view model fills one of Brand, Grouping or Series with
 * the data the node stands for, and Selected and Expanded raise change notices so a bound tree
 * view follows them.
 */
using Prism.Mvvm;
using ProductSelection;
using System.Collections.ObjectModel;

namespace UIToolbars.ProductSearch.Brands
{
    public class TreeItem : BindableBase
    {
        bool expanded = false;
        bool selected = false;
        public Brand? Brand { get; set; }
        public Grouping? Grouping { get; set; }
        public Series? Series { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Selected
        {
            get { return selected; }
            set { SetProperty(ref selected, value); }
        }

        public bool Expanded
        {
            get { return expanded; }
            set { SetProperty(ref expanded, value); }
        }

        /// <summary>
        /// Because this is an ObservableCollection, folder nodes added after the first selection
        /// show up in a bound view.
        /// </summary>
        public ObservableCollection<TreeItem> Children { get; set; } = [];
        /// <summary>
        /// Always true; no node is ever hidden through this property.
        /// </summary>
        public bool Visible
        {
            get { return true; }
        }
    }
}
