/*
 * Maps visual material GUIDs to engine IDs and Revit ids to visual GUIDs. Lookups fall back to the
 * default material ID or Guid.Empty when a key is absent.
 */
using Serilog;
using Turbolift.WarpClasses;
using Type = System.Type;

namespace Turbolift;

internal class MaterialMap
{
	private Dictionary<Guid, long> _visualToEngine;
	private Dictionary<long, Guid> _revitToVisual;

	public MaterialMap()
	{
		_visualToEngine = new Dictionary<Guid, long>();
		_revitToVisual = new Dictionary<long, Guid>();
	}

	/// <summary>
	/// The default material is registered first, so a list entry with the same VisualId cannot
	/// replace it. InternalID is overwritten 1, 2, 3 in list order, but only the first material per
	/// VisualId or RevitId is kept.
	/// </summary>
	public MaterialMap(List<WarpMaterial> WarpMaterials)
	{
		long index = 0;
        _visualToEngine = new Dictionary<Guid, long>();
		_revitToVisual = new Dictionary<long, Guid>();

		var defaultMaterial =  WarpUtilities.DefaultMaterial;
		_visualToEngine.Add(defaultMaterial.VisualId, defaultMaterial.InternalID ?? EngineHelpers.DefaultMaterialID);

		foreach (var mat in WarpMaterials)
		{
			mat.InternalID = ++index;

			if (!_visualToEngine.ContainsKey(mat.VisualId))
			{

				_visualToEngine.Add(mat.VisualId, mat.InternalID.Value);
			}

			if (mat.RevitId != null)
			{
                if (!_revitToVisual.ContainsKey(mat.RevitId.Value))
                {
                    _revitToVisual.Add(mat.RevitId.Value, mat.VisualId);
                }
            }
		}
	}

	public long GetEngineIdFromVisualId(Guid id)
	{
        if (_visualToEngine.TryGetValue(id, out var engineId))
		{
			return engineId;
		}

		return EngineHelpers.DefaultMaterialID;
	}

    public Guid GetVisualIdFromRevitId( long id)
	{
        if (_revitToVisual.TryGetValue(id, out var visualId))
		{
			return visualId;
		}

		return Guid.Empty;
	}
}
