/*
 * Holds a product search result set, turns its option groups into selectable filter tokens,
 * filters the results on the client side, and reports counts and series details to a bound view.
 * InitializeFromOptionGroups stores the items and builds per-group token data. It hands that data
 * to the animator, waits a short settle delay, then applies filters on the UI dispatcher. Toggling
 * a token or resetting reruns the filter on a background thread through ApplyAndNotifyAsync, which
 * updates counts, token availability and the single-result slot, then raises FiltersApplied.
 * Initialization, filter passes and series-detail loads each have their own cancellation source,
 * so a newer call of one kind drops the results of the older one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Mvvm;
using ProductSelection;
using ProductSelection.Models;
using UICore;
using UICore.Events;
using Utilities.Strings;

namespace UIToolbars.ProductSearch.SearchPanel
{
    [SupportedOSPlatform("windows7.0")]
    public class CatalogFilterViewModel : BindableBase
    {
        /// <summary>
        /// Constructed with the same two collections this view model exposes, so its staggered
        /// group loading targets the collections the view binds to.
        /// </summary>
        private readonly FilterGroupAnimator _animator;
        /// <summary>
        /// Receives property updates that would otherwise run on a thread-pool continuation after
        /// ConfigureAwait(false); a WpfUiDispatcher is created when none is passed in.
        /// </summary>
        private readonly IUiDispatcher _uiDispatcher;

        /// <summary>
        /// Full unfiltered result set, null until the first initialization; every filter pass
        /// starts from it, and its length becomes TotalResultCount.
        /// </summary>
        private ProductSelection.SearchResult[]? allItems;
        private int filteredResultCount;
        private int totalResultCount;
        private SearchResultItem? singleResult;
        /// <summary>
        /// Each source is cancelled, disposed and replaced when a newer operation of the same kind
        /// starts; the older run checks its token and discards its outcome.
        /// </summary>
        private CancellationTokenSource? _initCts;
        private CancellationTokenSource? _applyCts;
        private CancellationTokenSource? _seriesDetailsCts;
        private bool isLoading;
        private SeriesDetails? seriesDetails;
        private bool isLoadingSeriesDetails;

        // Short rest after the stagger finishes before counts and series details recompute.
        private const int AnimationSettleDelayMs = 200;

        /// <summary>
        /// Maps each group key to its position in the incoming group order, matched
        /// case-insensitively, and is replaced wholesale on each initialization.
        /// </summary>
        private Dictionary<string, int> _groupTokenIndices =
            new(StringComparer.OrdinalIgnoreCase);

        public ObservableCollection<CatalogFilterToken> AvailableFilters { get; } =
            new ObservableCollection<CatalogFilterToken>();

        public ObservableCollection<ParentFilterGroup> GroupedFilters { get; } =
            new ObservableCollection<ParentFilterGroup>();

        public CatalogFilterViewModel(IUiDispatcher? uiDispatcher = null)
        {
            _uiDispatcher = uiDispatcher ?? new WpfUiDispatcher();
            _animator = new FilterGroupAnimator(AvailableFilters, GroupedFilters, _uiDispatcher);

            // HasFilterGroups is computed, so it has to be raised by hand whenever the group
            // collection changes.
            GroupedFilters.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasFilterGroups));

            // An async lambda passed as an Action becomes async void, so the command returns
            // before the filter pass finishes.
            ToggleFilterToken = new DelegateCommand<CatalogFilterToken?>(async (token) => await OnToggleFilterTokenAsync(token));
            SmartResetFilters = new DelegateCommand(async () => await ClearAllAsync());
            // singleResult is only non-null when exactly one item passes the filters, so preview
            // and select do nothing otherwise.
            PreviewSingleCommand = new DelegateCommand(() =>
            {
                if (singleResult != null)
                    PreviewRequested?.Invoke(singleResult);
            });
            SelectSingleCommand = new DelegateCommand(() =>
            {
                if (singleResult != null)
                    SelectRequested?.Invoke(singleResult);
            });
            ToggleGroupDescriptionModeCommand = new DelegateCommand<ParentFilterGroup?>(OnToggleGroupDescriptionMode);
        }

        /// <summary>
        /// Raised after every apply pass with the filtered list and the unfiltered total, for
        /// example 3 items out of 40.
        /// </summary>
        public event System.Action<List<SearchResultItem>, int>? FiltersApplied;
        public event System.Action<SearchResultItem>? PreviewRequested;
        public event System.Action<SearchResultItem>? SelectRequested;

        public int FilteredResultCount
        {
            get => filteredResultCount;
            private set => SetProperty(ref filteredResultCount, value);
        }

        public int TotalResultCount
        {
            get => totalResultCount;
            private set => SetProperty(ref totalResultCount, value);
        }

        public string FilteredCountDisplay => $"{FilteredResultCount} / {TotalResultCount}";
        /// <summary>
        /// These computed flags have no notifications of their own; every path that changes the
        /// counts raises them explicitly. Warning means filters are active but nothing matches, and
        /// Done means they narrow the results to exactly one.
        /// </summary>
        public bool IsSmartResetWarning => HasActiveFilters && FilteredResultCount == 0;
        public bool IsSmartResetDone => HasActiveFilters && FilteredResultCount == 1;
        public bool IsSingleResult => FilteredResultCount == 1;

        public bool IsLoading
        {
            get => isLoading;
            private set => SetProperty(ref isLoading, value);
        }

        public SeriesDetails? SeriesDetails
        {
            get => seriesDetails;
            // HasSeriesDetails derives from this field, so it is raised together with it.
            private set { SetProperty(ref seriesDetails, value); RaisePropertyChanged(nameof(HasSeriesDetails)); }
        }

        public bool HasSeriesDetails => seriesDetails != null;

        public bool HasFilterGroups => GroupedFilters.Count > 0;

        public bool IsLoadingSeriesDetails
        {
            get => isLoadingSeriesDetails;
            private set => SetProperty(ref isLoadingSeriesDetails, value);
        }

        public DelegateCommand<CatalogFilterToken?> ToggleFilterToken { get; }
        public DelegateCommand SmartResetFilters { get; }
        public DelegateCommand PreviewSingleCommand { get; }
        public DelegateCommand SelectSingleCommand { get; }
        public DelegateCommand<ParentFilterGroup?> ToggleGroupDescriptionModeCommand { get; }

        /// <summary>
        /// Synchronously empties the panel and cancels any pending initialization or series-detail
        /// load. setLoading lets a caller show the loading state until the next
        /// InitializeFromOptionGroups clears it. The derived flags are raised because the counts
        /// and token collection changed underneath them.
        /// </summary>
        public void ClearImmediate(bool setLoading = true)
        {
            _initCts?.Cancel();
            _initCts?.Dispose();
            _initCts = null;

            _seriesDetailsCts?.Cancel();
            _seriesDetailsCts?.Dispose();
            _seriesDetailsCts = null;

            AvailableFilters.Clear();
            GroupedFilters.Clear();
            FilteredResultCount = 0;
            TotalResultCount = 0;
            singleResult = null;

            SeriesDetails = null;

            IsLoading = setLoading;

            RaisePropertyChanged(nameof(HasActiveFilters));
            RaisePropertyChanged(nameof(FilteredCountDisplay));
            RaisePropertyChanged(nameof(IsSmartResetWarning));
            RaisePropertyChanged(nameof(IsSmartResetDone));
            RaisePropertyChanged(nameof(IsSingleResult));
        }

        /// <summary>
        /// Puts just a name on the card while full details load; a blank name leaves the current
        /// details as they are.
        /// </summary>
        public void ShowCardPlaceholder(string? displayName)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
                SeriesDetails = new SeriesDetails { SeriesName = displayName! };
        }

        /// <summary>
        /// Cancelling the previous source first means that, of overlapping requests, only the
        /// newest applies its result. The load is not awaited and catches its own exceptions.
        /// </summary>
        public void BeginSeriesDetailsLoad(ProductSelection.ProductService service, string brandAcronym, int webPageId)
        {
            _seriesDetailsCts?.Cancel();
            _seriesDetailsCts?.Dispose();
            _seriesDetailsCts = new CancellationTokenSource();
            _ = LoadSeriesDetailsByIdAsync(service, brandAcronym, webPageId, _seriesDetailsCts.Token);
        }

        // Client-side filter path: builds ViewModels and loads via staggered animations.
        public async Task InitializeFromOptionGroups(OptionGroup[] groups, SearchResult[] items)
        {
            // Stored before the early return so that even the no-groups branch filters against the
            // new items.
            allItems = items;

            // A previous initialization still in its animation or settle delay sees its token
            // cancelled and returns without touching IsLoading.
            _initCts?.Cancel();
            _initCts?.Dispose();
            _initCts = new CancellationTokenSource();
            var ct = _initCts.Token;

            // No groups: nothing to animate, flip IsLoading and return.
            if (groups.Length == 0)
            {
                AvailableFilters.Clear();
                GroupedFilters.Clear();
                // With no tokens left, the pass selects nothing, so FiltersApplied reports every
                // item as a match.
                ApplyAndNotify();
                IsLoading = false;
                return;
            }

            var groupDataList = new List<ParentFilterGroupData>();
            var tokenIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var tokenIndex = 0;

            foreach (var og in groups)
            {
                // ShortName is preferred and Name is the fallback. A repeated key overwrites its
                // index while the counter still advances: groups A, B, A give A→2 and B→1.
                var key = og.ShortName ?? og.Name;
                tokenIndices[key] = tokenIndex++;

                // Each option value becomes one token whose key and label are both the raw value
                // and whose description is the group name, ordered by CompoundStringCompare.
                var tokens = og.Values
                    .Select(v => new TokenData
                    {
                        CompositeKey = v.Value,
                        GroupKey = key,
                        DisplayText = v.Value,
                        Description = og.Name,
                    })
                    .OrderBy(t => t.DisplayText, new CompoundStringCompare())
                    .ToList();

                // Groups built here have a single subgroup and description toggling turned off, so
                // OnToggleGroupDescriptionMode ignores them.
                groupDataList.Add(new ParentFilterGroupData
                {
                    GroupKey = key,
                    GroupName = og.Name,
                    AllowDescriptionToggle = false,
                    Subgroups = new List<SubgroupRowData>
                    {
                        new SubgroupRowData { CatalogDescription = og.Name, Tokens = tokens },
                    },
                });
            }

            _groupTokenIndices = tokenIndices;

            // After ConfigureAwait(false) the rest of this method may run off the UI thread, which
            // is why the final state change is dispatched. anyChanged decides whether the filters
            // are applied again.
            var anyChanged = await _animator.LoadGroupsWithStaggerAsync(groupDataList, tokenIndices, ct).ConfigureAwait(false);

            if (ct.IsCancellationRequested)
                return;

            // Short rest so counts and series details settle after the stagger finishes.
            try
            {
                await Task.Delay(AnimationSettleDelayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // ApplyAndNotify sets bound token flags and raises property changes, so it runs
            // through the dispatcher. When nothing changed, the previous counts are kept and only
            // IsLoading is cleared.
            await InvokeOnUIAsync(() =>
            {
                if (anyChanged)
                    ApplyAndNotify();
                IsLoading = false;
            }).ConfigureAwait(false);
        }

        private async Task LoadSeriesDetailsByIdAsync(ProductSelection.ProductService service, string brandAcronym, int webPageId, CancellationToken ct)
        {
            try
            {
                await InvokeOnUIAsync(() => IsLoadingSeriesDetails = true).ConfigureAwait(false);

                // This call takes no token, so cancellation is only noticed after it returns, and
                // the fetched result is then thrown away.
                var result = await service.GetWebPageDetailsByIdAsync(brandAcronym, webPageId).ConfigureAwait(false);

                // A superseded load exits here and leaves SeriesDetails and the loading flag for
                // the newer request to set.
                if (ct.IsCancellationRequested)
                    return;

                await InvokeOnUIAsync(() =>
                {
                    // An unsuccessful result clears SeriesDetails, which also removes any
                    // placeholder name shown earlier.
                    SeriesDetails = result.IsSuccess ? result.Data : null;
                    IsLoadingSeriesDetails = false;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                await InvokeOnUIAsync(() => IsLoadingSeriesDetails = false).ConfigureAwait(false);
            }
        }

        private Task InvokeOnUIAsync(Action action)
        {
            return _uiDispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Filters synchronously on the calling thread; the SmartResetFilters command uses the
        /// async variant instead.
        /// </summary>
        public void ClearAll()
        {
            foreach (var token in AvailableFilters)
                token.IsSelected = false;
            ApplyAndNotify();
        }

        public async Task ClearAllAsync()
        {
            foreach (var token in AvailableFilters)
                token.IsSelected = false;
            await ApplyAndNotifyAsync();
        }

        /// <summary>
        /// Evaluated on demand by scanning every token, so callers raise it after selections
        /// change.
        /// </summary>
        public bool HasActiveFilters => AvailableFilters.Any(f => f.IsSelected);

        /// <summary>
        /// Order matters: availability is computed from the fresh results, and the notifications
        /// and event come only after the counts and singleResult are set.
        /// </summary>
        private void ApplyAndNotify()
        {
            var (results, totalUnfiltered) = ApplyOptionGroupClientFilters();
            FilteredResultCount = results.Count;
            TotalResultCount = totalUnfiltered;
            UpdateOptionGroupTokenAvailability(results);
            singleResult = results.Count == 1 ? results[0] : null;
            RaisePropertyChanged(nameof(HasActiveFilters));
            RaisePropertyChanged(nameof(FilteredCountDisplay));
            RaisePropertyChanged(nameof(IsSmartResetWarning));
            RaisePropertyChanged(nameof(IsSmartResetDone));
            RaisePropertyChanged(nameof(IsSingleResult));
            FiltersApplied?.Invoke(results, totalUnfiltered);
        }

        /// <summary>
        /// Any earlier pass still running is cancelled first, so a rapid sequence of toggles only
        /// publishes the last one.
        /// </summary>
        private async Task ApplyAndNotifyAsync()
        {
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            _applyCts = new CancellationTokenSource();
            var ct = _applyCts.Token;

            try
            {
                // Selections are copied on the calling thread before Task.Run, so the background
                // filter never reads the bound collection.
                var selected = AvailableFilters.Where(f => f.IsSelected).ToList();
                // The token only stops Task.Run from starting; a cancelled start throws
                // OperationCanceledException, which is caught below. Without
                // ConfigureAwait(false), a call from the UI thread resumes on its synchronization
                // context.
                var (results, totalUnfiltered) = await Task.Run(() => ApplyOptionGroupClientFilters(selected), ct);
                // Example: toggling A and then B quickly cancels A's pass, so if A finishes late
                // its results are discarded here.
                if (ct.IsCancellationRequested) return;

                FilteredResultCount = results.Count;
                TotalResultCount = totalUnfiltered;
                UpdateOptionGroupTokenAvailability(results);
                singleResult = results.Count == 1 ? results[0] : null;
                RaisePropertyChanged(nameof(HasActiveFilters));
                RaisePropertyChanged(nameof(FilteredCountDisplay));
                RaisePropertyChanged(nameof(IsSmartResetWarning));
                RaisePropertyChanged(nameof(IsSmartResetDone));
                RaisePropertyChanged(nameof(IsSingleResult));
                FiltersApplied?.Invoke(results, totalUnfiltered);
            }
            catch (OperationCanceledException) { }
        }

        private async Task OnToggleFilterTokenAsync(CatalogFilterToken? token)
        {
            // The selection is flipped before the apply pass takes its snapshot, so the pass sees
            // the new state.
            token!.IsSelected = !token.IsSelected;
            await ApplyAndNotifyAsync();
        }

        /// <summary>
        /// Only groups that allow it switch modes. Entering description mode shows each token's
        /// value description, with the raw text moved to the tooltip; tokens without a description
        /// keep their label. Leaving it clears the override and restores the description as
        /// tooltip, or null. Example: label M12 with description Metric 12 shows Metric 12, tooltip
        /// M12.
        /// </summary>
        private void OnToggleGroupDescriptionMode(ParentFilterGroup? group)
        {
            if (group == null || !group.AllowDescriptionToggle)
                return;

            group.IsDescriptionMode = !group.IsDescriptionMode;

            var tokens = group.Subgroups.SelectMany(s => s.Tokens).ToList();

            if (group.IsDescriptionMode)
            {
                foreach (var token in tokens)
                {
                    if (!string.IsNullOrWhiteSpace(token.ValueDescription))
                    {
                        token.DisplayTextOverride = token.ValueDescription;
                        token.TooltipOverride = token.DisplayText;
                    }
                }
            }
            else
            {
                foreach (var token in tokens)
                {
                    token.DisplayTextOverride = null;
                    token.TooltipOverride = string.IsNullOrWhiteSpace(token.ValueDescription) ? null : token.ValueDescription;
                }
            }
        }

        // AND logic across groups (different types must ALL match),
        // OR logic within a group (values of the same type are alternatives).
        private (List<SearchResultItem> results, int totalUnfiltered) ApplyOptionGroupClientFilters() =>
            ApplyOptionGroupClientFilters(AvailableFilters.Where(f => f.IsSelected).ToList());

        /// <summary>
        /// Example: selections Color:Red, Color:Blue and Size:M give [[Red, Blue], [M]], and an
        /// item passes when its catalog holds Red or Blue, and also M. Null group keys all share
        /// one empty-key group. With no selections every item passes; with no items yet, the result
        /// is empty with a total of 0.
        /// </summary>
        private (List<SearchResultItem> results, int totalUnfiltered) ApplyOptionGroupClientFilters(List<CatalogFilterToken> selectedTokens)
        {
            if (allItems == null)
                return (new List<SearchResultItem>(), 0);

            IEnumerable<SearchResult> filtered = allItems;
            if (selectedTokens.Count > 0)
            {
                List<List<string>> byGroup = selectedTokens
                    .GroupBy(t => t.GroupKey ?? "", StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Select(t => t.Token).ToList())
                    .ToList();

                filtered = allItems.Where(item =>
                    byGroup.All(tokenValues => tokenValues.Any(val => CatalogContainsToken(item.Catalog, val))));
            }

            // Each match is copied into a new SearchResultItem carrying the id, catalog,
            // description and distribution.
            var results = filtered.Select(x => new SearchResultItem
            {
                Id = x.Id, Catalog = x.Catalog, Description = x.Description, Distribution = x.Distribution,
            }).ToList();

            return (results, allItems.Length);
        }

        /// <summary>
        /// Marks a token available when choosing it would still leave at least one match. Selected
        /// tokens always stay available.
        /// </summary>
        private void UpdateOptionGroupTokenAvailability(List<SearchResultItem> filteredItems)
        {
            // With no items the existing flags are left untouched.
            if (allItems == null || allItems.Length == 0)
                return;

            var selectedTokens = AvailableFilters.Where(f => f.IsSelected).ToList();

            // With nothing selected, a token is available if any item's catalog contains it.
            if (selectedTokens.Count == 0)
            {
                foreach (var token in AvailableFilters)
                    token.IsAvailable = allItems.Any(item => CatalogContainsToken(item.Catalog, token.Token));
                return;
            }

            var selectedByGroup = selectedTokens
                .GroupBy(t => t.GroupKey ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(t => t.Token).ToList(), StringComparer.OrdinalIgnoreCase);

            var filterByGroup = new Dictionary<string, SearchResult[]>(StringComparer.OrdinalIgnoreCase);
            // For each group that has selections, this keeps the items that match every other
            // selected group while ignoring the group itself, because values within one group are
            // alternatives.
            foreach (var group in selectedByGroup.Keys)
            {
                filterByGroup[group] = allItems
                    .Where(item => selectedByGroup.All(kv =>
                            kv.Key.Equals(group, StringComparison.OrdinalIgnoreCase) ||
                            kv.Value.Any(val => CatalogContainsToken(item.Catalog, val))))
                    .ToArray();
            }

            foreach (var token in AvailableFilters)
            {
                if (token.IsSelected)
                {
                    token.IsAvailable = true;
                    continue;
                }

                var tokenGroup = token.GroupKey ?? "";
                // Example: only Color:Red selected. Blue is tested against all items, since no
                // other group constrains it, while Size:M is tested against the filtered results,
                // that is, the Red items.
                if (selectedByGroup.ContainsKey(tokenGroup))
                {
                    var filteredForTokenGroup = filterByGroup[tokenGroup];
                    token.IsAvailable = filteredForTokenGroup.Any(item => CatalogContainsToken(item.Catalog, token.Token));
                }
                else
                {
                    token.IsAvailable = filteredItems.Any(item => CatalogContainsToken(item.Catalog, token.Token));
                }
            }
        }

        /// <summary>
        /// Case-insensitive whole-word match on the escaped token, so M1 matches the catalog text
        /// M1 X but not M12. Because a word boundary needs a word character on one side, a token
        /// that starts or ends with a symbol only matches where a letter or digit sits next to it.
        /// </summary>
        private static bool CatalogContainsToken(string catalog, string token) =>
            System.Text.RegularExpressions.Regex.IsMatch(
                catalog,
                $@"\b{System.Text.RegularExpressions.Regex.Escape(token)}\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
