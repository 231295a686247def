/*
 * Keeps a list of audit results published by other parts of the application, filters it to the
 * current clipping region, and moves the view and the selection when an audit item is picked.
 * AuditChangedEvent messages replace or clear entries in backingData, and FilterAuditsToBounds
 * rebuilds the bound Items collection from backingData and publishes counts each time. Entries the
 * user hides move to hiddenAudits and stay out of backingData until UnhideAll, and incoming
 * results that match a hidden entry are dropped. After data changes, AddLuminaireAuditTags sets
 * ShowAuditWarning on product inserts or on their arrangements, and uses markedLuminaires to clear
 * flags that are no longer backed by an audit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Audit;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using UICore;
using UICore.Events;
using static DomainData.DrawingEntity.BaseDrawingEntity;
using DomainData.Display;
using Arrangement = DomainData.Arrangement;

namespace UIToolbars.Audit;
using ProductSchedule = DomainLogic.Services.ProductSchedule;

class AuditViewModel : BindableNaviableBase
{
    private readonly IProjectData data;
    private readonly IEventAggregator eventAggregator;
    /// <summary>
    /// Item last passed to SelectAuditItem; ReplaceIesFile sends its first entity id as the product
    /// to replace.
    /// </summary>
    private AuditInfo lastSelected;
    /// <summary>
    /// Clipping bounds from the last clipping-fit view change. Null or invalid means no filtering.
    /// </summary>
    private BoundingBox filterBounds;
    private string header = "Audits";
    private bool hasHiddenItems;
    /// <summary>
    /// Ids flagged with an audit warning on the previous AddLuminaireAuditTags run, kept so the
    /// next run can tell which flags to clear.
    /// </summary>
    private HashSet<Guid> markedLuminaires = new HashSet<Guid>();
    /// <summary>
    /// Read once at construction. When false, Debug and Passed results are dropped as they arrive.
    /// </summary>
    private readonly bool showDebugAudits;
    public DelegateCommand HideCmd { get; private set; }
    public DelegateCommand UnhideAllCmd { get; private set; }
    public string Header { get => header; set => SetProperty(ref header, value); }
    public ObservableCollection<AuditInfo> Items { get; set; } = new ObservableCollection<AuditInfo>();
    /// <summary>
    /// Every audit that is not hidden; Items holds the part of it that falls within filterBounds.
    /// </summary>
    public List<AuditInfo> backingData { get; set; } = new List<AuditInfo>();
    public List<AuditInfo> hiddenAudits { get; set; } = new ();

    public AuditViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IProjectData data) : base(regionManager)
    {
        this.eventAggregator = eventAggregator;
        this.data = data;
        showDebugAudits = FeatureFlags.Debug;
        // Both handlers marshal their work through ThreadHelper.InvokeIfNecessary, because they
        // update the bound collection.
        eventAggregator.GetEvent<AuditChangedEvent>().Subscribe(RecieveAudits);
        eventAggregator.GetEvent<ViewChangedEvent>().Subscribe(ViewChanged);
        HideCmd = new DelegateCommand(HidePanel);
        UnhideAllCmd = new DelegateCommand(UnhideAll);
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);
        UpdateTable();
    }

    private void RecieveAudits(AuditChangedData data)
    {
        // Results from these two sources are ignored entirely by this list.
        if (data.SourceName == "Materials" || data.SourceName == "Luminaires")
        {
            return;
        }
        ThreadHelper.InvokeIfNecessary(() =>
        {
            // An empty result means the source cleared its audits. Entries are removed by source
            // name, and only those whose Category equals SubSource when SubSource is set, from
            // both the visible and the hidden lists.
            if (data.AuditResult.Length == 0)
            {
                var originalCount = backingData.Count;
                if (data.SubSource != null)
                {
                    backingData.RemoveAll((x) => x.SourceName == data.SourceName && x.Category == data.SubSource);
                    hiddenAudits.RemoveAll((x) => x.SourceName == data.SourceName && x.Category == data.SubSource);
                }
                else
                {
                    backingData.RemoveAll((x) => x.SourceName == data.SourceName);
                    hiddenAudits.RemoveAll((x) => x.SourceName == data.SourceName);
                }               
                
                // Table and tags are refreshed only when backingData shrank. When the list was
                // already empty the table is still refreshed so the panel-hide event can fire, but
                // tags are not recomputed.
                if (originalCount != backingData.Count)
                {
                    UpdateTable();
                    AddLuminaireAuditTags();
                }
                else if (originalCount == 0 && backingData.Count == 0)
                {
                    UpdateTable();
                }
            }
            else
            {
                if (!showDebugAudits)
                {
                    var debugItems = data.AuditResult.Where(x => x.Severity == AuditSeverity.Debug || x.Severity == AuditSeverity.Passed).ToArray();
                    // Reassigns AuditResult on the event payload itself, so the filtered array is
                    // what the payload holds afterwards.
                    data.AuditResult = data.AuditResult.Except(debugItems).ToArray();
                }
                var incomming =
                    data.AuditResult.Select(r => new AuditInfo(r, data.SourceName)).ToList();                
                
                // Replacement is by category, not by source: incoming categories {A} remove every
                // existing A entry, whatever its source. New entries go to the top, and those
                // equal to a hidden entry by IsSameAudit are skipped so hiding survives a
                // re-audit.
                backingData.RemoveAll(b => incomming.Any(i => i.Category == b.Category));
                backingData.InsertRange(0, incomming.Where(i => !hiddenAudits.Any(x => IsSameAudit(x, i))));
                FilterAuditsToBounds(filterBounds);
                AddLuminaireAuditTags();
            }
        });
    }

    /// <summary>
    /// Two audits match when Detail is equal and EntityIds holds the same ids in the same order.
    /// Two null lists match; one null list does not.
    /// </summary>
    static bool IsSameAudit(AuditInfo a, AuditInfo b)
    {
        if (a.Detail != b.Detail) return false;
        if (a.EntityIds is null && b.EntityIds is null) return true;
        if (a.EntityIds is null || b.EntityIds is null) return false;
        return a.EntityIds.AsSpan().SequenceEqual(b.EntityIds);
    }

    public bool HasHiddenItems
    {
        get { return hasHiddenItems; }
        set
        {
            SetProperty(ref hasHiddenItems, value);
            // HiddenItemsText is derived from hiddenAudits.Count, so it is notified together with
            // this flag.
            RaisePropertyChanged(nameof(HiddenItemsText));
        }
    }

    public string HiddenItemsText
    {
        get
        {
            return $"Show hidden ({hiddenAudits.Count})";
        }
    }

    private void PublishCounts()
    {
        // TotalCount adds the filtered Items to all hidden entries, not backingData. Warnings and
        // errors count only Items, comparing Level against the enum name as a string.
        eventAggregator.GetEvent<AuditTotalCountEvent>().Publish(new AuditTotalCountData()
        {
            TotalCount = Items.Count + hiddenAudits.Count,
            HiddenCount = hiddenAudits.Count,
            WarningsCount = Items.Count(x => x.Level== AuditSeverity.Warning.ToString()),
            ErrorsCount = Items.Count(x => x.Level == AuditSeverity.Error.ToString())

        });
    }

    private void UpdateTable()
    {
        HasHiddenItems = hiddenAudits.Any();
        FilterAuditsToBounds(filterBounds);
        // Asks to hide the panel only when nothing is left in backingData; HidePanel still refuses
        // while hidden items exist.
        if (backingData.Count == 0)
        {
            HidePanel();
        }
    }

    private void HidePanel()
    {
        // Checks the field, so the panel stays open while there are hidden entries the user could
        // restore.
        if (!hasHiddenItems)
        {
            eventAggregator.GetEvent<AuditVisibileEvent>().Publish(false);
        }
    }

    public void ApplyFix(QuickFix fix)
    {
        // Only ReplaceProducts and ShowMaterials lead to a call here.
        switch (fix.Action)
        {
            case QuickFix.ActionTypes.RemoveProducts:
                break;
            case QuickFix.ActionTypes.ReplaceProducts:
                ReplaceIesFile();
                break;
            case QuickFix.ActionTypes.SetProductPositionToMounting:
                break;
            case QuickFix.ActionTypes.ShowMaterials:
                ShowMaterials();
                break;
        }
    }

    private void ShowMaterials()
    {
        regionManager.Regions["Main"].RequestNavigate("MaterialScheduleView");
    }

    private void ReplaceIesFile()
    {
        // Needs a prior SelectAuditItem call with entity ids.
        if (lastSelected == null || lastSelected.EntityIds == null)
        {
            return;
        }
        var action = eventAggregator.GetEvent<OpenProductSearchEvent>();
        action.Publish(new ProductSearchAction()
        {
            Action = ProductSearchAction.ProductAction.ReplaceIes,
            TargetProduct = lastSelected?.EntityIds.FirstOrDefault()

        });
    }

    public void SelectAuditItem(AuditInfo item)
    {
        lastSelected = item;
        // Only the first entity id decides whether the luminaire path is taken.
        var entityId = item.EntityIds?.FirstOrDefault() ?? Guid.Empty;
        // For luminaire audits the id is looked up as a product definition, and every insert of
        // that definition is selected. When filterBounds is set, only inserts whose bounding-box
        // centre lies inside it are selected. The camera does not move, and the method returns
        // here even if the entity is not a definition.
        if ((entityId != Guid.Empty) && (item.Category == "Luminaires"))
        {
            var entity = data.GetEntity(entityId);
            if (entity is BaseProductDefinition def)
            {
                var productInstances = data.GetEntityType<ProductInsert>()?
                    .Where(pi => pi.ProductDefinitionId == def.Id)
                    .ToArray();

                if (filterBounds is not null)
                {
                    productInstances = productInstances
                        ?.Where(pi => filterBounds.IsPointInside(pi.BoundingBox().Center)).ToArray();
                }

                eventAggregator.GetEvent<ToolbarSelectedEntsEvent>().Publish(productInstances?.Select(x => x.Id).ToArray());
            }
            return;
        }

        // Otherwise the boxes of all listed entities are united. An id with no entity is searched
        // among arrangement instances, and the whole arrangement's box is added instead.
        if (item.EntityIds != null)
        {
            BoundingBox bb = new BoundingBox();
            var arrangements = data.GetEntityType<Arrangement.Arrangement>().ToArray();
            foreach (var id in item.EntityIds)
            {
                var entity = data.GetEntity(id);
                if (entity == null)
                {
                    foreach (var arrg in arrangements)
                    {
                        // Every arrangement is scanned for each missing id, so cost grows with ids
                        // times arrangements.
                        if (arrg.GetInstances().Select(x => x.Id).Contains(id))
                        {
                            bb.Add(arrg.BoundingBox());
                        }
                    }
                    continue;
                }
                if (entity is BaseDrawingEntity drw)
                {
                    bb.Add(drw.BoundingBox());
                }
            }
            // Ids are selected and the camera fitted only when at least one box was collected.
            // Otherwise the item's own ClipBounds and then Bounds are tried.
            if (bb.IsValid)
            {
                eventAggregator.GetEvent<ToolbarSelectedEntsEvent>().Publish(item.EntityIds);
                ZoomAndIsolate(bb);
                return;
            }
        }
        // A clipping fit is also received by ViewChanged in this class, so filterBounds becomes
        // item.ClipBounds and the list is filtered again.
        if (item.ClipBounds is not null)
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new ()
            {
                CameraAction = CameraAction.CustomViewClippingFit,
                ClippingBounds = item.ClipBounds
            });
        }
        else if (item.Bounds is not null)
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new ()
            {
                CameraAction = CameraAction.CustomViewFit,
                ViewBounds = item.Bounds
            });
        }
    }

    /// <summary>
    /// Only fits the camera to the box; the caller publishes the selection.
    /// </summary>
    private void ZoomAndIsolate(BoundingBox box)
    {
        eventAggregator.GetEvent<ViewChangedEvent>().Publish(new()
        {
            CameraAction = CameraAction.CustomViewFit,
            ViewBounds = box
        });
    }

    private void ViewChanged(DisplayState state)
    {
        ThreadHelper.InvokeIfNecessary(() =>
        {
            // Only clipping camera actions change the filter; every other view change keeps the
            // current filterBounds.
            if (state.CameraAction == CameraAction.CustomViewClippingFit
                || state.CameraAction == CameraAction.FitClipping)
            {
                filterBounds = state.ClippingBounds;
                FilterAuditsToBounds(filterBounds);
            }
        });
    }

    private void FilterAuditsToBounds(BoundingBox bounds)
    {
        Items.Clear();
        // A null or invalid region shows every entry in backingData.
        if(bounds is null || !bounds.IsValid)
        {
            Header = "All Audits";
            Items.AddRange(backingData);
            PublishCounts();
            return;
        }
        Header = "Audits Within Scope";
        // Entries without valid Bounds are always shown; the rest are shown when their box
        // overlaps the region.
        Items.AddRange(from x in backingData
                       where x.Bounds is null || !x.Bounds.IsValid || bounds.Overlaps(x.Bounds)
                       select x);
        PublishCounts();
        // Only in the filtered branch does an empty result ask to hide the panel.
        if (Items.Count == 0)
        {
            HidePanel();
        }
    }

    public void Hide(AuditInfo item)
    {
        if (item == null)
        {
            return;
        }
        // Moves the item from the visible lists to the hidden list without refiltering.
        Items.Remove(item);
        backingData.Remove(item);
        hiddenAudits.Add(item);
        HasHiddenItems = true;
        PublishCounts();
        AddLuminaireAuditTags();
        if(backingData.Count == 0)
        {
            HidePanel();
        }

    }

    private void UnhideAll()
    {
        // Hidden entries come back at the end of the list, not at their former positions.
        backingData.AddRange(hiddenAudits);
        hiddenAudits.Clear();
        UpdateTable();
        AddLuminaireAuditTags();
    }

    /// <summary>
    /// Update <see cref="BaseDrawingEntity.ShowAuditWarning"/> for all ProductInserts based on current audit results.
    /// Arrangements containing affected products get tagged too (so the arrangement table picks it up),
    /// and previously-marked luminaires that are no longer audited get cleared.
    /// </summary>
    private void AddLuminaireAuditTags()
    {
        var allArrangements = data.GetEntityType<Arrangement.Arrangement>().ToArray();
        var allProductInserts = ProductSchedule.GetAllLocations(data);
        var allProductIds = data.GetEntityType<ProductInsert>()
            .Select(x => x.Id)
            .ToHashSet();

        // Location ids that are not top-level ProductInsert entities are treated as inserts nested
        // in an arrangement.
        var inArrangements = allProductInserts
            .Select(x => x.Id)
            .Except(allProductIds)
            .ToHashSet();


        // Only audits in backingData count, so hiding an audit also clears the warning on its
        // luminaires at the next run.
        HashSet<Guid> toMark = GetAuditLuminaires(backingData, allProductInserts.Select(x => x.Id).ToList()).ToHashSet();

        var change = new EntityChange("Audit Warnings");

        // Newly affected: mark product inserts and their parent arrangements
        var newlyAffected = allProductInserts.Where(pi => toMark.Contains(pi.Id));
        // Previously marked but no longer in audit: unmark product inserts and their parent arrangements
        var unaffected = allProductInserts.Where(pi => markedLuminaires.Contains(pi.Id) && !toMark.Contains(pi.Id));

        foreach (var pi in newlyAffected)
        {
            ApplyAuditWarning(pi, warning: true, toMark, inArrangements, allArrangements, change);
        }

        foreach (var pi in unaffected)
        {
            // Cleared against the previous set minus the current one, so only arrangement members
            // flagged before and no longer audited are reset.
            ApplyAuditWarning(pi, warning: false, new HashSet<Guid>(markedLuminaires.Except(toMark)), inArrangements, allArrangements, change);
        }

        if (change.HasChanges)
        {
            eventAggregator.GetEvent<DisplayEntityChangedEvent>().Publish(change);
        }

        // Saved so the next run can clear flags that drop out of the audits.
        markedLuminaires = toMark;
    }
   
    private static void ApplyAuditWarning(
        ProductInsert pi,
        bool warning,
        HashSet<Guid> relevantIds,
        HashSet<Guid> inArrangements,
        Arrangement.Arrangement[] allArrangements,
        EntityChange change)
    {
        // For an arrangement member, every instance of that arrangement whose id is in relevantIds
        // gets the flag, and the arrangement rather than the insert is tracked as changed. Members
        // whose arrangement cannot be found are skipped.
        if (inArrangements.Contains(pi.Id))
        {
            var arrangement = FindArrangementContaining(pi.Id, allArrangements);
            if (arrangement == null)
            {
                return;
            }

            foreach (var innerPi in arrangement.GetInstances().OfType<ProductInsert>()
                         .Where(x => relevantIds.Contains(x.Id)))
            {
                innerPi.ShowAuditWarning = warning;
            }

            change.TrackChanged(new List<IEntity> { arrangement });
        }
        else
        {
            pi.ShowAuditWarning = warning;
            change.TrackChanged(new List<IEntity> { pi });
        }
    }

    private static Arrangement.Arrangement FindArrangementContaining(Guid id, Arrangement.Arrangement[] allArrangements)
    {
        // Returns the first arrangement whose instances contain the id, or null when none does.
        return allArrangements.FirstOrDefault(x =>
            x.GetInstances().Any(e => e.Id == id));
    }

    private static List<Guid> GetAuditLuminaires(List<AuditInfo> audits, List<Guid> allProductInserts)
    {
        var guids = audits
            .Where(a => a.EntityIds != null)
            .SelectMany(a => a.EntityIds!)
            .Distinct()
            .ToList();
        // Keeps the order of allProductInserts and keeps only the ids that some audit references.
        return allProductInserts.Where(id => guids.Contains(id)).ToList();
    }

}
