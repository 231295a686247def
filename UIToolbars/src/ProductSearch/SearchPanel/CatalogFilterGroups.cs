using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Mvvm;
using UICore;

namespace UIToolbars.ProductSearch.SearchPanel
{
    /// <summary>Plain data for one filter token, built off the UI thread.</summary>
    public class TokenData
    {
        public string CompositeKey { get; set; } = string.Empty;
        public string GroupKey { get; set; } = string.Empty;
        public string DisplayText { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    /// <summary>Plain data for one row of tokens within a group.</summary>
    public class SubgroupRowData
    {
        public string? CatalogDescription { get; set; }
        public List<TokenData> Tokens { get; set; } = new();
    }

    /// <summary>Plain data for one filter group (one option group of the catalog).</summary>
    public class ParentFilterGroupData
    {
        public string GroupKey { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public bool AllowDescriptionToggle { get; set; }
        public List<SubgroupRowData> Subgroups { get; set; } = new();
    }

    /// <summary>
    /// One selectable catalog token. <see cref="Token"/> is the text matched against catalog
    /// numbers; <see cref="GroupKey"/> names its group (OR within a group, AND across groups).
    /// </summary>
    public class CatalogFilterToken : BindableBase
    {
        private bool isSelected;
        private bool isAvailable = true;
        private string? displayTextOverride;
        private string? tooltipOverride;

        public CatalogFilterToken(TokenData data)
        {
            Token = data.CompositeKey;
            GroupKey = data.GroupKey;
            DisplayText = data.DisplayText;
            ValueDescription = data.Description;
            tooltipOverride = string.IsNullOrWhiteSpace(ValueDescription) ? null : ValueDescription;
        }

        public string Token { get; }
        public string GroupKey { get; }
        public string DisplayText { get; }
        public string? ValueDescription { get; }

        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        public bool IsAvailable { get => isAvailable; set => SetProperty(ref isAvailable, value); }

        /// <summary>Text shown instead of <see cref="DisplayText"/> in description mode.</summary>
        public string? DisplayTextOverride
        {
            get => displayTextOverride;
            set { if (SetProperty(ref displayTextOverride, value)) RaisePropertyChanged(nameof(ShownText)); }
        }

        public string? TooltipOverride { get => tooltipOverride; set => SetProperty(ref tooltipOverride, value); }

        /// <summary>What the token button shows.</summary>
        public string ShownText => DisplayTextOverride ?? DisplayText;
    }

    /// <summary>A row of tokens inside a <see cref="ParentFilterGroup"/>.</summary>
    public class SubgroupRow
    {
        public SubgroupRow(ParentFilterGroup parent, string? catalogDescription, IEnumerable<CatalogFilterToken> tokens)
        {
            Parent = parent;
            CatalogDescription = catalogDescription;
            Tokens = new ObservableCollection<CatalogFilterToken>(tokens);
        }

        public ParentFilterGroup Parent { get; }
        public string? CatalogDescription { get; }
        public ObservableCollection<CatalogFilterToken> Tokens { get; }
    }

    /// <summary>One filter group as the panel shows it.</summary>
    public class ParentFilterGroup : BindableBase
    {
        private bool isDescriptionMode;
        private string? hoveredDescription;

        public ParentFilterGroup(ParentFilterGroupData data, Func<TokenData, CatalogFilterToken> makeToken)
        {
            GroupKey = data.GroupKey;
            GroupName = data.GroupName;
            AllowDescriptionToggle = data.AllowDescriptionToggle;
            Subgroups = data.Subgroups.Select(s => new SubgroupRow(this, s.CatalogDescription, s.Tokens.Select(makeToken))).ToList();
            // With one description for every row, that description shows until a row is hovered.
            var descriptions = Subgroups.Select(s => s.CatalogDescription).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            hoveredDescription = descriptions.Count == 1 ? descriptions[0] : null;
        }

        public string GroupKey { get; }
        public string GroupName { get; }
        public bool AllowDescriptionToggle { get; }
        public List<SubgroupRow> Subgroups { get; }

        public bool IsDescriptionMode { get => isDescriptionMode; set => SetProperty(ref isDescriptionMode, value); }

        /// <summary>Description shown under the group name; follows the hovered row.</summary>
        public string? HoveredDescription { get => hoveredDescription; set => SetProperty(ref hoveredDescription, value); }

        /// <summary>Description to fall back to when the pointer leaves a row; null when none is pinned.</summary>
        public string? DefaultHoveredDescription { get; set; }
    }

    /// <summary>
    /// Fills the filter panel's collections group by group, with a short pause between groups so the
    /// panel builds up visibly instead of all at once.
    /// </summary>
    public class FilterGroupAnimator
    {
        private const int StaggerDelayMs = 40;

        private readonly ObservableCollection<CatalogFilterToken> tokens;
        private readonly ObservableCollection<ParentFilterGroup> groups;
        private readonly IUiDispatcher dispatcher;

        public FilterGroupAnimator(ObservableCollection<CatalogFilterToken> tokens, ObservableCollection<ParentFilterGroup> groups, IUiDispatcher dispatcher)
        {
            this.tokens = tokens;
            this.groups = groups;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Replaces the groups with <paramref name="data"/>, in the order of <paramref name="groupIndices"/>.
        /// Returns false when the groups and tokens are the same as those shown (nothing is replaced,
        /// so selections stay). Tokens that stand again keep their selection.
        /// </summary>
        public async Task<bool> LoadGroupsWithStaggerAsync(List<ParentFilterGroupData> data, Dictionary<string, int> groupIndices, CancellationToken ct)
        {
            var ordered = data
                .OrderBy(g => groupIndices.TryGetValue(g.GroupKey, out var i) ? i : int.MaxValue)
                .ToList();

            static string Key(string group, string token) => group + "\u001f" + token;
            var newKeys = ordered.SelectMany(g => g.Subgroups.SelectMany(s => s.Tokens)).Select(t => Key(t.GroupKey, t.CompositeKey)).ToList();

            Dictionary<string, bool> selected = null!;
            bool same = false;
            await dispatcher.InvokeAsync(() =>
            {
                var oldKeys = tokens.Select(t => Key(t.GroupKey, t.Token)).ToList();
                same = oldKeys.SequenceEqual(newKeys, StringComparer.OrdinalIgnoreCase)
                    && groups.Select(g => g.GroupKey).SequenceEqual(ordered.Select(g => g.GroupKey), StringComparer.OrdinalIgnoreCase);
                selected = tokens.Where(t => t.IsSelected)
                    .GroupBy(t => Key(t.GroupKey, t.Token), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, _ => true, StringComparer.OrdinalIgnoreCase);
                if (!same)
                {
                    groups.Clear();
                    tokens.Clear();
                }
            }).ConfigureAwait(false);
            if (same) return false;

            for (int i = 0; i < ordered.Count; i++)
            {
                if (ct.IsCancellationRequested) return true;
                if (i > 0)
                {
                    try { await Task.Delay(StaggerDelayMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return true; }
                }

                var groupData = ordered[i];
                await dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    var group = new ParentFilterGroup(groupData, t =>
                    {
                        var token = new CatalogFilterToken(t) { IsSelected = selected.ContainsKey(Key(t.GroupKey, t.CompositeKey)) };
                        tokens.Add(token);
                        return token;
                    });
                    groups.Add(group);
                }).ConfigureAwait(false);
            }
            return true;
        }
    }
}
