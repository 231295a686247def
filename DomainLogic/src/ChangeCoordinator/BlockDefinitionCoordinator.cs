/*
 * Keeps block and product inserts in line with the definitions they reference. WatchChange runs on
 * each entity change: it refreshes a per-instance cache of product definitions from the project
 * and the change, then updates the product inserts in the change from that cache. When definitions
 * were added or changed, it also updates the other inserts that use them and reports those inserts
 * as changed. SyncBlocks does the same for the whole project, but product inserts are only updated
 * for definitions already in the cache.
 */
using DomainData;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DomainLogic.ChangeCoordinator
{
    public class BlockDefinitionCoordinator : IChangeCoordinator
    {
        private readonly IProjectData data;

        /// <summary>
        /// Cache of product definitions keyed by Id; it is the only lookup
        /// SynchronizeProductInserts uses, and only LocalDefLookup (called from WatchChange) fills
        /// it.
        /// </summary>
        private readonly Dictionary<Guid, BaseProductDefinition>	localProductDefs = new Dictionary<Guid, BaseProductDefinition>();

        public BlockDefinitionCoordinator(DomainData.Project.IProjectData data)
        {
            this.data = data;
        }

        internal void SyncBlocks()
        {
            var inserts = data.GetEntityType<BlockInsert>();
            var createInserts = data.GetEntityType<ProductInsert>();
            SynchronizeBlockInserts(inserts);
            SynchronizeProductInserts(createInserts);
        }

        public IEntityChange WatchChange(IEntityChange change)
        {
			// The changed entities are appended to the added list, so later filters see added and
			// changed entities together.
			var addChange = change.GetAdded();
			addChange.AddRange(change.GetChanged());
			var inserts = addChange.OfType<BlockInsert>();
            var productInserts = inserts.OfType<ProductInsert>();
			// Holds both added and changed definitions, because it is built from the merged list.
			var changedPDefs = addChange.OfType<BaseProductDefinition>().ToArray();
			var pDefs = data.GetEntityType<BaseProductDefinition>();
            LocalDefLookup(pDefs, Array.Empty<BaseProductDefinition>(), Array.Empty<BaseProductDefinition>());
			var removeChange = change.GetRemoved();
			var addedOnly = change.GetAdded();
			var addChangeDef = addedOnly.OfType<BaseProductDefinition>();
			var removeChangeDef = removeChange.OfType<BaseProductDefinition>();
			// Added and changed definitions overwrite cache entries, then removed ones are
			// dropped; removal runs last, so an Id that is both changed and removed ends up
			// absent.
			LocalDefLookup(addChangeDef, changedPDefs, removeChangeDef);
            SynchronizeProductInserts(productInserts);

            if (changedPDefs.Any())
            {
				// Covers inserts outside the change that use an edited definition; inserts in the
				// change were already handled above.
				var changedInserts = SynchronizeDefinitionChanges(changedPDefs, productInserts);
				change.TrackChanged(changedInserts);
			}
            return change;
        }

        internal void SynchronizeBlockInserts(IEnumerable<BlockInsert> inserts)
        {
            if (inserts is null || !inserts.Any())
				return;

            // Ids are nullable, so a null Id can appear here once.
            var blockDefIdsInChange = inserts
                .Where(x => x is not null)
                .Select(x => x.BlockDefinitionId)
                .Distinct()
                .ToList();

            // Stop here if no blocks are insert changes
            if (blockDefIdsInChange.Count is 0)
                return;

            var blockDefs =
                data.GetDrawingEntityType<BlockDefinition>(x => x is BlockDefinition xbd && blockDefIdsInChange.Contains(xbd.Id))
                .ToDictionary(x => x.Id, x => x);

            if (blockDefs.Count == 0)
                return;

            foreach (var blockel in inserts)
            {
                // Product inserts get their block from their product definition's symbol instead.
                if (blockel is ProductInsert)
                    continue;

                if (blockel.BlockDefinitionId.HasValue)
                    if (blockDefs.ContainsKey(blockel.BlockDefinitionId.Value))
                        blockel.BlockDefinition = blockDefs[blockel.BlockDefinitionId.Value];
            }
        }

        private void LocalDefLookup(
			IEnumerable<BaseProductDefinition> added,
            IEnumerable<BaseProductDefinition> changed,
            IEnumerable<BaseProductDefinition> removed
            )
		{
			foreach (var el in added)
			{
				localProductDefs[el.Id] = el;
			}
            foreach (var el in changed)
			{
				localProductDefs[el.Id] = el;
			}
			foreach (var el in removed)
			{
				localProductDefs.Remove(el.Id);
			}
		}
        internal List<IEntity> SynchronizeProductInserts(IEnumerable<ProductInsert> inserts)
        {
            List<IEntity> changed = new List<IEntity>();
            foreach (var insert in inserts)
            {
                // Inserts are skipped if their definition is missing from the cache, null, or has
                // no symbol, and they are left out of the returned list.
                if (localProductDefs.ContainsKey(insert.ProductDefinitionId) is false)
                    continue;
                var def = localProductDefs[insert.ProductDefinitionId];
                if (def == null)
                    continue;
                if (def.Symbol == null)
                    continue;
                var tagOffset = GetOffset(def.Symbol);
                insert.Tag = def.Label;
                insert.BlockDefinition = def.Symbol;
                // Rotates the symbol's label offset from local to world, e.g. a local offset along
                // X ends up along Y for an insert rotated a quarter turn.
                insert.TagOffset = insert.Transform.Rotation.TransformLocalLocationToWorld(tagOffset, new XYZ());
                insert.PhotometricWeb = def.PhotometricWeb;
                changed.Add(insert);
            }
            return changed;
        }

        private List<IEntity> SynchronizeDefinitionChanges(
            IEnumerable<BaseProductDefinition> definitions,
            IEnumerable<ProductInsert> inChange
            )
        {
            var inserts = this.data.GetEntityType<ProductInsert>();
            List<ProductInsert> changedInserts = new List<ProductInsert>();

            foreach (var def in definitions)
            {
                XYZ offset = GetOffset(def.Symbol);
                // Inserts get IsRevitPlaceholder only if their definition carries the
                // RevitLuminaire property.
                var bisRevitLum = def.HasProperty<DomainData.Entity.Products.Luminaire.RevitLuminaire>();

                foreach (var insert in inserts)
                {
                    // Skip if checked above - must be a changed insert
                    var inchangeCheck = inChange.FirstOrDefault(x => x.Id == insert.Id);
                    // Uses a linear search of the change for each project insert.
                    if (inchangeCheck is not null)
                        continue;

                    if (insert.ProductDefinitionId != def.Id)
                        continue;

                    XYZ laboffset = insert.Transform.Rotation.TransformLocalLocationToWorld(offset, new XYZ());
                    insert.Tag = def.Label;
                    insert.TagOffset = laboffset;
                    insert.IsRevitPlaceholder = bisRevitLum;

					changedInserts.Add(insert);
                }
            }
            // The Tag, TagOffset and placeholder flag set above stay on each insert; only inserts
            // that pass SynchronizeProductInserts are returned and later tracked as changed.
            return SynchronizeProductInserts(changedInserts);
        }

        private static XYZ GetOffset(BlockDefinition def)
        {
            return DomainData.Arrangement.Arrangement.GetLumLabelOffset(def);
        }
    }
}
