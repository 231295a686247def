/*
 * Holds the photometric (IES) entries of one luminaire product and the values a view shows for the
 * selected one. The single-argument constructor loads a given product definition's calculable
 * entries at once and has no project data. The other constructor receives project data and reloads
 * in response to product-symbol-edit and symbol-tree-selection events. Every load ends by filling
 * AvailablePhotometries and selecting its first entry. The SelectedPhotometry setter then
 * recomputes Data, TotalLumens, the header text and the outdoor flag in one pass, so those values
 * always describe the current selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using DomainData.Calc;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic.Services;
using Prism.Events;
using Prism.Mvvm;
using UICore;
using UICore.Events;

namespace UIToolbars.Photometry
{
    public class PhotometryViewModel : BindableBase
    {
        private readonly IProjectData _data;
        private Guid? _currentProductId;
        private BaseProductDefinition _luminaire;
        private IesPhotometricData _currentIes;
        private string _imageUrl;
        private string _specUrl;
        private string _websiteUrl;
        /// <summary>
        /// Matched as case-insensitive substrings, so any header value containing these letters
        /// anywhere counts as outdoor.
        /// </summary>
        private static readonly string[] OutdoorMarkers = ["outdoor", "bug"];

        private static readonly Regex RoadwayTypeRegex = new Regex(
            @"\btype\s+(?:i|ii|iii|iv|v)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public ObservableCollection<IesPhotometricData> AvailablePhotometries { get; } = new();

        // Constructor for preview usage
        public PhotometryViewModel(BaseProductDefinition productDefinition)
        {
            // Header text is shown only when the debug feature flag is on. The value is fixed at
            // construction.
            ShowFileData = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed;

            var availableIes = productDefinition?.GetProperties<IesPhotometricData>()
                               .Where(p => p.CanCalculate)
                               .ToList() ?? new List<IesPhotometricData>();

            _luminaire = productDefinition;

            foreach (var ies in availableIes)
            {
                AvailablePhotometries.Add(ies);
            }

            // Select the first one if available
            HasSelectedIes = availableIes.Count > 0;
            IsMultiSelection = availableIes.Count > 1;
            SelectedPhotometry = availableIes.Count > 0 ? availableIes[0] : null;
        }
        // Constructor for usage in the application
        public PhotometryViewModel(IEventAggregator eventAggregator, IProjectData data)
        {
            _data = data;
            ShowFileData = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed;
            
            // PublisherThread runs handlers synchronously on the publishing thread.
            // keepSubscriberReferenceAlive makes Prism hold a strong reference, so this instance
            // stays subscribed without another owner keeping it alive.
            eventAggregator.GetEvent<ProductSymbolEditEvent>().Subscribe(OnProductSymbolEdit, ThreadOption.PublisherThread, keepSubscriberReferenceAlive: true);
            eventAggregator.GetEvent<SymbolTreeSelectionChangedEvent>().Subscribe(OnSelectionChanged, ThreadOption.PublisherThread, keepSubscriberReferenceAlive: true);
        }

        public BaseProductDefinition Luminaire
        {
            get => _luminaire;
            set => SetProperty(ref _luminaire, value);
        }

        public IesPhotometricData Data
        {
            get => _currentIes;
            private set => SetProperty(ref _currentIes, value);
        }

        /// <summary>
        /// Computed on every read. It returns the value of the first header key containing
        /// "distribution" in any case, or an empty string.
        /// </summary>
        public string Distribution
        {
            get
            {
                if (Data?.HeaderData == null) return string.Empty;

                // Look for the distribution key regardless of case
                foreach (var kvp in Data.HeaderData)
                {
                    if (kvp.Key.Contains("distribution", StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Value ;
                    }
                }

                return string.Empty;
            }
        }

        private IesPhotometricData _selectedPhotometry;
        public IesPhotometricData SelectedPhotometry
        {
            get => _selectedPhotometry;
            set
            {
                // SetProperty returns true only when the reference changes. Reselecting the same
                // entry therefore skips the recomputation below.
                if (SetProperty(ref _selectedPhotometry, value))
                {
                    Data = value;
                    // The total is formatted with group separators and no decimals in the current
                    // culture (e.g. 12345.6 gives "12,346" under en-US). It is "--" when there is
                    // no selection or no candela data.
                    TotalLumens = value?.CandelaData?.CalculateTotalLumens().ToString("N0") ?? "--";
                    ParseHeaderData();
                    IsOutdoorPhotometry = IsOutdoor();
                }
            }
        }

        private bool _hasSelectedIes;
        public bool HasSelectedIes 
        { 
            get => _hasSelectedIes; 
            set => SetProperty(ref _hasSelectedIes, value); 
        }

        private bool _isMultiSelection;
        public bool IsMultiSelection 
        { 
            get => _isMultiSelection; 
            set => SetProperty(ref _isMultiSelection, value); 
        }

        private string _totalLumens = "--";
        public string TotalLumens
        {
            get => _totalLumens;
            set => SetProperty(ref _totalLumens, value);
        }

        private string _headerData = string.Empty;
        public string HeaderData
        {
            get => _headerData;
            set => SetProperty(ref _headerData, value);
        }

        public Visibility ShowFileData { get; }

        public string ImageUrl
        {
            get => _imageUrl;
            set => SetProperty(ref _imageUrl, value);
        }

        public string SpecUrl
        {
            get => _specUrl;
            set => SetProperty(ref _specUrl, value);
        }

        public string WebsiteUrl
        {
            get => _websiteUrl;
            set => SetProperty(ref _websiteUrl, value);
        }

        private bool _isOutdoorPhotometry;
        public bool IsOutdoorPhotometry
        {
            get => _isOutdoorPhotometry;
            private set => SetProperty(ref _isOutdoorPhotometry, value);
        }

        public void LoadProduct(Guid productId)
        {
            // Without project data (the preview constructor), products can't be looked up, so
            // loading is ignored.
            if (_data == null) return;

            _currentProductId = productId;
            var productDef = _data.GetEntity<BaseProductDefinition>(productId);
            Luminaire = productDef;
            // Only the website URL comes from the product definition here. The image and spec
            // sheet URLs are set solely through SetUrls.
            WebsiteUrl = productDef?.WebsiteURL;

            var availableIes = productDef?.GetProperties<IesPhotometricData>()
                                              .Where(i => i.CanCalculate)
                                              .ToList() ?? new List<IesPhotometricData>();
            UpdateIesList(availableIes);
        }
        public void SetUrls(ProductFiles files)
        {
            ImageUrl = files.Image;
            SpecUrl = files.Specsheet;
            WebsiteUrl = files.Website;
        }

        public CandelaData? GetCandelaData()
        {
            return Data?.CandelaData;
        }

        public bool IsOutdoor()
        {
            if (Data?.HeaderData == null) return false;

            // Outdoor is indicated by the photometric distribution header ("Distribution") alone.
            // The "Luminaire" header can be informational and may not include "Outdoor" even when
            // the underlying IES Distribution is outdoor/Type.
            foreach (var kvp in Data.HeaderData)
            {
                if (kvp.Key.Contains("distribution", StringComparison.OrdinalIgnoreCase) &&
                    ContainsOutdoorMarker(kvp.Value))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnProductSymbolEdit(Guid productId)
        {
            LoadProduct(productId);
        }

        private void OnSelectionChanged(SymbolTreeSelection selection)
        {
            if (_data == null) return;

            // LoadProduct resets the list to the whole product first. The code below then narrows
            // it to the selected node, so on a product change the list is filled twice.
            if (_currentProductId != selection.ProductId)
            {
                LoadProduct(selection.ProductId);
            }

            var productDef = _data.GetEntity<BaseProductDefinition>(selection.ProductId);
            // A missing product empties the list, which clears the selection and resets the total
            // to "--".
            if (productDef == null)
            {
                UpdateIesList(new List<IesPhotometricData>());
                return;
            }

            if (selection.SelectedPropertyId == null)
            {
                var availableIes = productDef.GetProperties<IesPhotometricData>()
                                              .Where(i => i.CanCalculate)
                                              .ToList();
                UpdateIesList(availableIes);
                return;
            }

            // The scope is the selected node plus all its descendants. For example, selecting a
            // group whose two children are IES entries lists those two entries and sets
            // IsMultiSelection.
            var scopeSet = new HashSet<Guid>(selection.DescendantIds) { selection.SelectedPropertyId.Value };
            var filtered = productDef.GetProperties<IesPhotometricData>()
                                      .Where(i => i.CanCalculate && scopeSet.Contains(i.Id))
                                      .ToList();
            UpdateIesList(filtered);
        }

        private void UpdateIesList(List<IesPhotometricData> iesList)
        {
            // The list is cleared and refilled in place, so views bound to this collection see the
            // change.
            AvailablePhotometries.Clear();
            foreach (var ies in iesList)
            {
                AvailablePhotometries.Add(ies);
            }

            HasSelectedIes = iesList.Count > 0;
            IsMultiSelection = iesList.Count > 1;
            // Selecting the first entry drives all derived values. An empty list sets the
            // selection to null.
            SelectedPhotometry = iesList.Count > 0 ? iesList[0] : null;
        }

        private void ParseHeaderData()
        {
            if (Data?.HeaderData == null)
            {
                HeaderData = string.Empty;
                return;
            }

            var sb = new StringBuilder();
            foreach (var kvp in Data.HeaderData)
            {
                // One "Key: Value" line per header entry, in the header's own enumeration order.
                sb.AppendLine($"{kvp.Key}: {kvp.Value}");
            }
            HeaderData = sb.ToString();
        }

        private static bool ContainsOutdoorMarker(string? text)
        {
            // Checks in order: blank text is never outdoor, then a roadway type designation, then
            // the substring markers.
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (RoadwayTypeRegex.IsMatch(text)) return true;
            foreach (var marker in OutdoorMarkers)
            {
                if (text.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
