/*
 * Keeps arrangements in step with the product definitions they reference by Id. WatchChange first
 * refreshes a definition cache, which lives as long as the coordinator, from the committed project
 * data and then from the change set's added, changed and removed definitions. It then regenerates
 * every committed arrangement that points at a changed definition and reports those arrangements
 * back on the change set. Arrangements that changed directly are regenerated in place.
 * Regeneration needs the cache to be current, so the refresh must run before either sync step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;

namespace DomainLogic.ChangeCoordinator
{
    /// <summary>
    /// <para>
    /// Synchronizes arrangement instances when their product definitions change.
    /// </para>
    /// <para>
    /// Cross-entity dependency:
    /// <br/>
    /// An <see cref="Arrangement"/> references a <see cref="BaseProductDefinition"/> via the Id in its settings,
    /// but does not hold the definition object itself. Therefore:
    /// <br/>
    /// • When a product definition changes, any arrangement that references it is regenerated.
    /// <br/>
    /// • When an arrangement changes directly, it is regenerated as well.
    /// </para>
    /// </summary>
    public class ArrangementCoordinator : IChangeCoordinator
    {
        private readonly IProjectData data;

        /// <summary>
        /// Local lookup of the definitions known from the project data and the current change set.
        /// </summary>
        private readonly Dictionary<Guid, BaseProductDefinition> localProductDefs = new Dictionary<Guid, BaseProductDefinition>();

        public ArrangementCoordinator(IProjectData data)
        {
            this.data = data;
        }

        public IEntityChange WatchChange(IEntityChange change)
        {
            var changed = change.GetChanged();
            var changedDefs = changed.OfType<BaseProductDefinition>();
            var changedArrangements = changed.OfType<Arrangement>();

            // Refresh cache: include definitions currently committed in data + those added/changed now.
            var defsFromData = data.GetEntityType<BaseProductDefinition>();
            // Committed definitions are loaded first so that the change set's versions, applied
            // next, overwrite them, and its removals drop entries last.
            LocalDefLookup(defsFromData, Array.Empty<BaseProductDefinition>(), Array.Empty<BaseProductDefinition>());
            LocalDefLookup(change.GetAdded().OfType<BaseProductDefinition>(), changedDefs, change.GetRemoved().OfType<BaseProductDefinition>());

            // 1) Definition changed -> regenerate referencing arrangements.
            if (changedDefs.Any())
            {
                // Arrangements found through a definition may not be in the change set yet, so
                // they are tracked as changed here.
                change.TrackChanged(SynchronizeDefinitionChanges(changedDefs));
            }

            // 2) Arrangement changed directly -> regenerate it.
            if (changedArrangements.Any())
            {
                // These arrangements already come from the changed set, so regenerating them in
                // place is enough and the returned list is not needed.
                SynchronizeArrangement(changedArrangements);
            }

            return change;
        }

        private void LocalDefLookup(
            IEnumerable<BaseProductDefinition> added,
            IEnumerable<BaseProductDefinition> changed,
            IEnumerable<BaseProductDefinition> removed)
        {
            foreach (var p in added)
            {
                // Indexer assignment overwrites an entry with the same Id, so the last definition
                // seen for an Id wins.
                this.localProductDefs[p.Id] = p;
            }

            foreach (var p in changed)
            {
                this.localProductDefs[p.Id] = p;
            }

            foreach (var p in removed)
            {
                // Removing an Id that is not cached does nothing.
                this.localProductDefs.Remove(p.Id);
            }
        }

        /// <summary>
        /// Matches only committed arrangements, comparing each one's nullable ProductDefinitionId
        /// with each changed definition's Id; a null Id never matches.
        /// </summary>
        private List<IEntity> SynchronizeDefinitionChanges(IEnumerable<BaseProductDefinition> definitions)
        {
            var arrangements = data.GetEntityType<Arrangement>();
            var myArrangements = new List<Arrangement>();
            foreach (var definition in definitions)
            {
                foreach (var arrangement in arrangements)
                {
                    if (arrangement.Settings.ProductDefinitionId == definition.Id)
                    {
                        myArrangements.Add(arrangement);
                    }
                }
            }

            return SynchronizeArrangement(myArrangements);
        }

        /// <summary>
        /// An arrangement is skipped, and left out of the result, if it has no definition Id, the
        /// Id is not cached, the definition or its Symbol is null, or its Source is not a
        /// ProductInsert.
        /// </summary>
        internal List<IEntity> SynchronizeArrangement(IEnumerable<Arrangement> inserts)
        {
            var changed = new List<IEntity>();
            foreach (var arrangement in inserts)
            {
                if (arrangement.Settings.ProductDefinitionId != null)
                {
                    if (this.localProductDefs.ContainsKey(arrangement.Settings.ProductDefinitionId.Value))
                    {
                        var productDef = this.localProductDefs[arrangement.Settings.ProductDefinitionId.Value];
                        if (productDef != null && productDef.Symbol != null)
                        {
                            var calcInsert = arrangement.Source as ProductInsert;
                            if (calcInsert != null)
                            {
                                // The insert's block definition is set to the current symbol
                                // before Generate runs.
                                calcInsert.BlockDefinition = productDef.Symbol;

                                Region room = null;

                                if (arrangement.Settings.RoomId != null)
                                {
                                    // Stays null when the settings carry no RoomId.
                                    room = data.GetEntity<Region>(arrangement.Settings.RoomId.Value);
                                }

                                // Fallback arrangements pass a snapshot of their current instances
                                // to the regeneration; other strategies get none.
                                var fallbackInstances = CaptureFallbackInstances(arrangement);

                                // The fallback snapshot was taken before this call, so it holds
                                // the instances as they were before regeneration.
                                arrangement.Generate(productDef, room, null, fallbackInstances);
                                changed.Add(arrangement);
                            }
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns null for any strategy other than FallbackStrategy. For a fallback arrangement it
        /// returns a list, which is empty when none of its instances is a ProductInsert.
        /// </summary>
        private static List<ArrangementInstance>? CaptureFallbackInstances(Arrangement arrangement)
        {
            if (arrangement.GetStrategy() is not FallbackStrategy)
            {
                return null;
            }

            var snapshot = new List<ArrangementInstance>();
            foreach (var instance in arrangement.GetInstances())
            {
                if (instance is ProductInsert pi)
                {
                    snapshot.Add(new ArrangementInstance(
                        pi.Basepoint,
                        pi.Orientation,
                        pi.Tilt,
                        pi.Roll,
                        pi.ProductDefinitionId,
                        pi.Tag,
                        pi.BlockDefinition,
                        pi.PhotometricWeb));
                }
            }

            return snapshot;
        }
    }

}
