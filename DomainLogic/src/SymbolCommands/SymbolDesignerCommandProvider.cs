/*
 * Registers the symbol designer's command names against their command types, and supplies an erase
 * command that extends the base erase with an optional sub-product removal. When the erase
 * prepares its change, the orphan cascade first adds sub-products left with no remaining
 * dependents and detaches properties whose parent is going. The validation then inspects the
 * removals and may return a refusal message. Both steps read the first product definition found in
 * the project and rebuild the removed-id set from the change. The cascade runs first so that
 * anything it tracks on the change is part of what the validation reads.
 */
using DomainLogic.Services;
using DomainLogic.DesignCommands;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using System.Linq;

namespace DomainLogic.SymbolCommands
{
    public class SymbolDesignerCommandProvider : ICommandProvider
    {
        private readonly bool debug;

        public SymbolDesignerCommandProvider(bool debug = false)
        {
            this.debug = debug;
        }

        /// <summary>
        /// Returns a new dictionary on each call, keyed by command name; undo and redo map to the
        /// shared design command types, while erase maps to the symbol-specific subclass below.
        /// </summary>
        public Dictionary<string, Type> RegisterCommands()
        {
            return new Dictionary<string, Type>
            {
                { "distance", typeof(DistanceCmd) },
                { "undo", typeof(DomainLogic.DesignCommands.UndoCmd) },
                { "redo", typeof(DomainLogic.DesignCommands.RedoCmd) },
                { "erase", typeof(SymbolEraseCmd) },
                { "move", typeof(MoveCmd) },
                { "liveorient", typeof(LiveOrient) },
                { "orient", typeof(OrientCmd) },
            };
        }
    }

    /// <summary>
    /// Symbol Designer erase: removes the entity selection plus the <see cref="SubProduct"/>
    /// identified by <c>subProductId</c> in the parameters bag, if any.
    /// <see cref="PrepareChange"/> applies the orphan cascade (<see cref="ApplyOrphanCascade"/>)
    /// and then checks the result (<see cref="Validate"/>).
    /// </summary>
    internal class SymbolEraseCmd : EraseCmd
    {
        /// <summary>
        /// Holds at most one entry, the sub-product looked up from the parameters, and is exposed
        /// to the base class through AdditionalRemovals.
        /// </summary>
        private readonly List<IEntity> _additionalRemovals = new();

        public SymbolEraseCmd(IProjectData project, Guid drawingId)
            : base(project, drawingId)
        {
        }

        public override void ApplyParameters(Dictionary<string, object>? parameters)
        {
            base.ApplyParameters(parameters);

            // Cleared before each lookup so that a sub-product from an earlier call does not stay
            // queued when the new parameters lack one.
            _additionalRemovals.Clear();
            // The id is taken only when the bag exists, has the key and holds a boxed Guid; a
            // string or any other type under the key is ignored.
            if (parameters is not null && parameters.TryGetValue("subProductId", out object? raw) && raw is Guid subProductId)
            {
                // An id that no longer resolves to a sub-product adds nothing.
                SubProduct? subProduct = project.GetEntity<SubProduct>(subProductId);
                if (subProduct is not null)
                    _additionalRemovals.Add(subProduct);
            }
        }

        protected override IReadOnlyList<IEntity> AdditionalRemovals => _additionalRemovals;

        /// <summary>
        /// A non-null return carries the validation's refusal text; null lets the erase proceed.
        /// </summary>
        protected override string? PrepareChange(IEntityChange change)
        {
            ApplyOrphanCascade(project, change);
            return Validate(project, change);
        }

        /// <summary>
        /// When all dependents of a <see cref="SubProduct"/> are removed, the sub-product is
        /// removed too — the cascade iterates, because removing one sub-product may empty an
        /// outer one. Remaining properties whose parent is removed are detached from it.
        /// </summary>
        internal static void ApplyOrphanCascade(IProjectData data, IEntityChange change)
        {
            // Only the first product definition in the project is examined; with none, there is
            // nothing to cascade.
            BaseProductDefinition? product = data.GetEntityType<BaseProductDefinition>().FirstOrDefault();
            if (product is null)
                return;

            // Ids of everything the change already removes; the set grows as cascaded sub-products
            // are added, so later checks treat them as removed too.
            HashSet<Guid> removedIds = change.GetRemoved().Select(entity => entity.Id).ToHashSet();
            if (removedIds.Count == 0)
                return;

            bool removedSomething;
            // Repeats full passes until one removes nothing. Example: an inner sub-product whose
            // only child is removed is added in one pass; if it was the outer sub-product's only
            // child, the outer one qualifies in a later pass, or later in the same pass if it is
            // enumerated afterwards.
            do
            {
                removedSomething = false;
                foreach (SubProduct subProduct in product.GetProperties<SubProduct>())
                {
                    // Already being removed, so it is not reconsidered.
                    if (removedIds.Contains(subProduct.Id))
                        continue;

                    // Direct children only: the properties whose parent id is this sub-product.
                    List<Guid> dependentIds = product.Properties
                        .Where(property => property.ParentPropertyId == subProduct.Id)
                        .Select(property => property.Id)
                        .ToList();

                    // Every dependent is going: the sub-product goes too.
                    if (dependentIds.Count == 0 || !dependentIds.All(removedIds.Contains))
                        continue;

                    // The entity resolved from the project by id is what gets tracked; if the
                    // lookup fails, the sub-product is neither tracked nor added to removedIds, so
                    // it cannot trigger an outer cascade.
                    SubProduct? stored = data.GetEntity<SubProduct>(subProduct.Id);
                    if (stored is not null)
                    {
                        change.TrackRemoved(stored);
                        removedIds.Add(subProduct.Id);
                        // Forces another pass, because this removal may complete an outer
                        // sub-product's set of removed dependents.
                        removedSomething = true;
                    }
                }
            }
            while (removedSomething);

            // Survivors whose parent is in the removed set, including parents that the cascade
            // above added.
            List<BaseProductProperties> orphans = product.Properties
                .Where(property => !removedIds.Contains(property.Id)
                    && property.ParentPropertyId.HasValue
                    && removedIds.Contains(property.ParentPropertyId.Value))
                .ToList();
            if (orphans.Count == 0)
                return;

            // Both the product's property object and the entity resolved from the project by id
            // get their parent cleared; only the resolved entity is tracked as changed.
            foreach (BaseProductProperties orphan in orphans)
            {
                orphan.ParentPropertyId = null;
                if (data.GetEntity(orphan.Id) is BaseProductProperties live)
                {
                    live.ParentPropertyId = null;
                    change.TrackChanged(live);
                }
            }

            // The product itself is tracked as changed only when at least one orphan was detached.
            change.TrackChanged(product);
        }

        /// <summary>
        /// Returns why the whole erase must be refused when it would remove every placed
        /// luminaire or every placed photometric definition of the product, or null when
        /// the counterpart survives.
        /// </summary>
        internal static string? Validate(IProjectData data, IEntityChange change)
        {
            BaseProductDefinition? product = data.GetEntityType<BaseProductDefinition>().FirstOrDefault();
            if (product is null)
                return null;

            HashSet<Guid> removedIds = change.GetRemoved().Select(entity => entity.Id).ToHashSet();
            if (removedIds.Count == 0)
                return null;

            // Only properties that resolve to a block insert under the same id count as placed;
            // unplaced ones count toward neither the total nor the removals.
            List<BaseLuminaire> luminaires = product.GetProperties<BaseLuminaire>().ToList();
            List<BasePhotometricData> photometricData = product.GetProperties<BasePhotometricData>().ToList();
            int luminaireCount = luminaires.Count(property => data.GetEntity<DomainData.DrawingEntity.BlockInsert>(property.Id) is not null);
            int photometricCount = photometricData.Count(property => data.GetEntity<DomainData.DrawingEntity.BlockInsert>(property.Id) is not null);
            int luminaireRemovals = luminaires.Count(property => removedIds.Contains(property.Id) && data.GetEntity<DomainData.DrawingEntity.BlockInsert>(property.Id) is not null);
            int photometricRemovals = photometricData.Count(property => removedIds.Contains(property.Id) && data.GetEntity<DomainData.DrawingEntity.BlockInsert>(property.Id) is not null);

            // A refusal needs at least one placed item of that kind. For example, 2 placed
            // luminaires with both removed gives 2 >= 2 and refuses, while 0 placed never refuses.
            bool wedgesLuminaires = luminaireCount > 0 && luminaireRemovals >= luminaireCount;
            bool wedgesPhotometry = photometricCount > 0 && photometricRemovals >= photometricCount;

            // The combined message is checked first, so both shortfalls are reported together.
            if (wedgesLuminaires && wedgesPhotometry)
                return "At least one luminaire and one photometric definition must remain.";

            if (wedgesLuminaires)
                return "At least one luminaire must remain.";

            if (wedgesPhotometry)
                return "At least one photometric definition must remain.";

            return null;
        }
    }
}
