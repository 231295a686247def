using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace DomainLogic.ChangeCoordinator
{
	/// <summary>
	/// Keeps meshes in step with the materials they use as each change passes through
	/// WatchChange: a mesh whose override material is removed falls back to its own material, and
	/// a mesh whose material or override material is edited is tracked as changed so its display
	/// (colour, transparency) is rebuilt.
	/// </summary>
	public class MaterialCoordinator : IChangeCoordinator
	{
		readonly IProjectData data;

		public MaterialCoordinator(IProjectData data)
		{
			this.data = data;
		}

		public IEntityChange WatchChange(IEntityChange change)
		{
			var removedOverrides = change.GetRemoved().OfType<OverrideMaterial>().Select(m => m.Id).ToHashSet();
			var editedMaterials = change.GetChanged().OfType<IMaterial>().Select(m => m.Id).ToHashSet();
			if (removedOverrides.Count == 0 && editedMaterials.Count == 0)
				return change;

			// Meshes already in the change are looked at too, so an edit made with the removal is
			// not lost.
			var inChange = change.GetAdded().Concat(change.GetChanged()).OfType<Mesh>().ToDictionary(m => m.Id);
			var meshes = data.GetEntityType<Mesh>().Where(m => !inChange.ContainsKey(m.Id)).Concat(inChange.Values);
			var touched = new List<IEntity>();
			foreach (var mesh in meshes)
			{
				bool changed = false;
				if (removedOverrides.Contains(mesh.OverrideMaterialId))
				{
					mesh.OverrideMaterialId = Guid.Empty;
					changed = true;
				}
				if (editedMaterials.Contains(mesh.RevitMaterialId) || editedMaterials.Contains(mesh.OverrideMaterialId))
				{
					changed = true;
				}
				if (changed && !inChange.ContainsKey(mesh.Id))
				{
					touched.Add(mesh);
				}
			}
			if (touched.Count > 0)
				change.TrackChanged(touched);
			return change;
		}
	}
}
