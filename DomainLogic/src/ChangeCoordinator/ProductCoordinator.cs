using DomainData.Project;
using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.DrawingEntity;
using DomainData.Scene;

namespace DomainLogic.ChangeCoordinator
{
	/// <summary>
	/// Keeps product inserts and arrangements in step with their product definitions and rooms as
	/// each change passes through WatchChange.
	/// </summary>
	public class ProductCoordinator : IChangeCoordinator
	{
		readonly IProjectData data;

		// Local lookup of definition entities (populated incrementally during each WatchChange cycle).
		readonly Dictionary<Guid, BaseProductDefinition> localProductDefs = new();
		private bool _initialized;

		RoomReflectanceInferrer? inferrer;

		public ProductCoordinator(IProjectData data)
		{
			this.data = data;
		}

		internal void SyncBlocks()
		{
			EnsureInitialized();
			this.SynchronizeBlockInserts(data.GetEntityType<BlockInsert>());
			this.SynchronizeProductInserts(data.GetEntityType<ProductInsert>());
		}

		public IEntityChange WatchChange(IEntityChange change)
		{
			List<IEntity> changes = change.GetAdded();
			changes.AddRange(change.GetChanged());

			var inserts       = changes.OfType<ProductInsert>();
			var productDefs   = changes.OfType<BaseProductDefinition>().ToList();
			EnsureInitialized();
			LocalDefLookup(productDefs, change.GetRemoved().OfType<BaseProductDefinition>());

			if (productDefs.Any() || inserts.Any())
			{
				SynchronizeProductInserts(inserts);
				if (productDefs.Count > 0)
				{
					// Re-syncs inserts outside this change that use an edited definition; inserts
					// in the change were already synced just above, so they are excluded there.
					change.TrackChanged(SynchronizeDefinitionChanges(productDefs, inserts));
				}
			}

			// Reset every cycle so the inferrer is built at most once per change, and only when an
			// arrangement targets an average illuminance above zero.
			inferrer       = null;
			var arrs       = change.GetChanged().OfType<Arrangement>();
			var roomChanges = change.GetAdded().OfType<Region>().ToList();
			roomChanges.AddRange(change.GetChanged().OfType<Region>());

			// calling add on the list will not track anything in the object provided,
			// hence, the changes in productDefs will not show up in the track
			if (productDefs.Any())
			{
				// Second overload: regenerates arrangements whose ProductDefinitionId matches an
				// edited definition, using rooms from this change.
				change.TrackChanged(SynchronizeDefinitionChanges(productDefs, roomChanges));
			}

			if (arrs.Any())
			{
				change.TrackChanged(SynchronizeArrangement(arrs, roomChanges));
			}

			// User-room changes regenerate the arrangements placed in those rooms.
			var userRegionChanges = change.GetChanged().OfType<UserRegion>().ToList();
			var userRoomIds = userRegionChanges.Select(x => x.Id).ToList();
			if (userRegionChanges.Any())
			{
				var regionArrs = data.GetEntityType<Arrangement>()
					.Where(x => x.Settings.RoomId.HasValue && userRoomIds.Contains(x.Settings.RoomId.Value));
				change.TrackChanged(SynchronizeArrangement(regionArrs, userRegionChanges.Cast<Region>().ToList()));
			}

			return change;
		}

		/// <summary>
		/// Brings entities that were queued by backfill operation into sync with the latest provided block information
		/// </summary>
		/// <param name="inserts"></param>
		internal void SynchronizeBlockInserts(IEnumerable<BlockInsert> inserts)
		{
			if (inserts == null || !inserts.Any())
			{
				return;
			}

			var productIds = inserts.Where(x => x != null).Select(x => x.BlockDefinitionId).Distinct().ToList();

			if (productIds.Count == 0)
			{
				return;
			}

			// Only block definitions referenced by inserts in this change need re-hydration; 
			// no point pulling the whole block-def table.
			var inChange = data
				.GetDrawingEntityType<BlockDefinition>(x => x is BlockDefinition bd && productIds.Contains(bd.Id))
				.ToDictionary(x => x.Id, x => x);

			if (inChange.Count == 0)
			{
				return;
			}

			foreach (var insert in inserts)
			{
				if (insert is ProductInsert)
				{
					continue;
				}

				if (!insert.BlockDefinitionId.HasValue)
				{
					continue;
				}

				if (!inChange.ContainsKey(insert.BlockDefinitionId.Value))
				{
					continue;
				}

				insert.BlockDefinition = inChange[insert.BlockDefinitionId.Value];
			}
		}

		/// <summary>
		/// Keeps the in-memory product-definition lookup aligned with the current change.
		/// Removed definitions are pruned so stale symbols aren't resurrected on later lookups.
		/// </summary>
		void LocalDefLookup(
			IEnumerable<BaseProductDefinition> upserted,
			IEnumerable<BaseProductDefinition> removed)
		{
			foreach (var def in upserted)
			{
				localProductDefs[def.Id] = def;
			}

			foreach (var def in removed)
			{
				localProductDefs.Remove(def.Id);
			}
		}

		/// <summary>
		/// Guarantees localProductDefs is populated with all known definitions before any downstream lookup.
		/// One bulk fetch on first use; subsequent WatchChange cycles hit the cache.
		/// </summary>
		void EnsureInitialized()
		{
			// A cache emptied by removals counts as uninitialized, so the next call re-reads every
			// definition from the project.
			if (_initialized && localProductDefs.Any())
			{
				return;
			}

			foreach (var def in data.GetEntityType<BaseProductDefinition>())
			{
				localProductDefs[def.Id] = def;
			}
			_initialized = true;
		}

		/// <summary>
		/// Resolves a product definition, consulting the cache before falling back to a DB read.
		/// </summary>
		BaseProductDefinition? GetDefinitionForInsert(Guid? productDefId)
		{
			if (productDefId == null)
			{
				return null;
			}

			// On a cache miss the definition is read from the project and cached; a null result is
			// not cached, so the next call reads again.
			if (!localProductDefs.ContainsKey(productDefId.Value))
			{
				var fetched = data.GetEntity<BaseProductDefinition>(productDefId.Value);
				if (fetched != null)
				{
					localProductDefs[productDefId.Value] = fetched;
				}
				return fetched;
			}

			return localProductDefs[productDefId.Value];
		}

		/// <summary>
		/// ensures the newly added product insert is pointing to the correct symbol, and that they have a correct tag
		/// </summary>
		/// <param name="inserts"></param>
		internal List<IEntity> SynchronizeProductInserts(IEnumerable<ProductInsert> inserts)
		{
			var list = new List<IEntity>();
			foreach (var insert in inserts)
			{
				var def = GetDefinitionForInsert(insert.ProductDefinitionId);
				if (def != null && def.Symbol != null)
				{
					var offset = GetOffset(def.Symbol);
					insert.Tag = def.Label;
					insert.BlockDefinition = def.Symbol;

					// Tag offset must only rotate locally (local offset -> world offset), not translate to world position.
					insert.TagOffset = insert.Transform.Rotation.TransformLocalLocationToWorld(offset, default);

					insert.PhotometricWeb = def.PhotometricWeb;
					list.Add(insert);
				}
			}

			return list;
		}

		private List<IEntity> SynchronizeDefinitionChanges(IEnumerable<BaseProductDefinition> definitions, IEnumerable<ProductInsert> inChange)
		{
			// Maps each definition id to whether it carries a RevitLuminaire property, which
			// becomes the insert's IsRevitPlaceholder flag.
			var defLookup   = definitions.ToDictionary(d => d.Id, d => d.HasProperty<RevitLuminaire>());
			var changeInsertIds = inChange.Select(x => x.Id).ToHashSet();
			var inserts     = data.GetEntityType<ProductInsert>();
			var productInserts = new List<ProductInsert>();
			foreach (var insert in inserts)
			{
				// A definition listed twice would make ToDictionary above throw on the duplicate
				// key.
				if (!changeInsertIds.Contains(insert.Id) &&
				    defLookup.TryGetValue(insert.ProductDefinitionId, out var isRevit))
				{
					insert.IsRevitPlaceholder = isRevit;
					productInserts.Add(insert);
				}
			}
			return SynchronizeProductInserts(productInserts);
		}

		private static XYZ GetOffset(BlockDefinition def)
		{
			return Arrangement.GetLumLabelOffset(def);
		}

		/// <summary>
		/// Snapshot of fallback-authored instances before the arrangement regenerates. No-op for other strategies.
		/// </summary>
		private static List<ArrangementInstance>? CaptureFallbackInstances(Arrangement arrangement)
		{
			// Only fallback layouts keep hand-placed instances; a null result tells Generate there
			// is nothing to restore.
			if (arrangement.GetStrategy() is not FallbackStrategy)
			{
				return null;
			}

			var captured = new List<ArrangementInstance>();
			foreach (var drawing in arrangement.GetInstances())
			{
				if (drawing is not ProductInsert insert)
				{
					continue;
				}
				captured.Add(new ArrangementInstance(
					insert.Basepoint,
					insert.Orientation,
					insert.Tilt,
					insert.Roll,
					insert.ProductDefinitionId,
					insert.Tag,
					insert.BlockDefinition,
					insert.PhotometricWeb));
			}
			return captured;
		}

		/// <summary>
		/// Regenerates arrangements whose product definition just changed. Rooms on
		/// the change set take precedence over the stored ones.
		/// </summary>
		private List<IEntity> SynchronizeDefinitionChanges(
			IEnumerable<BaseProductDefinition> definitions,
			List<Region> updatedRooms)
		{
			var arrangements = data.GetEntityType<Arrangement>();
			var affected = new List<Arrangement>();
			foreach (var def in definitions)
			{
				// An arrangement matched by two definitions in the list is added, and regenerated,
				// twice.
				foreach (var arrangement in arrangements)
				{
					if (arrangement.Settings.ProductDefinitionId == def.Id)
					{
						affected.Add(arrangement);
					}
				}
			}

			return SynchronizeArrangement(affected, updatedRooms);
		}

		internal List<IEntity> SynchronizeArrangement(IEnumerable<Arrangement> inserts, List<Region> updatedRooms)
		{
			var list = new List<IEntity>();

			foreach (var insert in inserts)
			{
				if (!insert.Settings.ProductDefinitionId.HasValue)
				{
					continue;
				}

				// Arrangements whose definition is not cached are skipped, so
				// GetDefinitionForInsert never reads from the project here.
				if (!localProductDefs.ContainsKey(insert.Settings.ProductDefinitionId.Value))
				{
					continue;
				}

				// Fresh definition (post-change if this cycle had one).
				var def = GetDefinitionForInsert(insert.Settings.ProductDefinitionId.Value);
				if (def == null || def.Symbol == null)
				{
					continue;
				}

				if (insert.Source is not ProductInsert pi)
				{
					continue;
				}
				// keep the existing synchronization done by SynchronizeProductInserts
				pi.BlockDefinition = def.Symbol;

				Region? room = null;
				if (insert.Settings.RoomId.HasValue)
				{
					room = data.GetEntity<Region>(insert.Settings.RoomId.Value);
				}
				// A room from the change set replaces the stored copy, so the layout uses the
				// edited boundary.
				if (updatedRooms.Any(x => x.Id == insert.Settings.RoomId))
				{
					room = updatedRooms.FirstOrDefault(r => r.Id == insert.Settings.RoomId)!;
				}

				// Captured before Generate, which would otherwise replace the fallback-authored
				// instances.
				var fallbackState = CaptureFallbackInstances(insert);

				if (insert.Settings.AverageIlluminance is > 0 && inferrer == null)
				{
					inferrer = new RoomReflectanceInferrer(data);
				}

				insert.Generate(def, room, null, fallbackState, inferrer);
				list.Add(insert);
			}
			return list;
		}
	}
}
