/*
 * Lists the luminaire locations in one scene, with their parameters, and its calc areas. InScene
 * checks an Id against both.
 */
namespace DomainData.Scene;

public class SceneData
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Dictionary<Guid, LuminaireParameters>
        IncludedLuminaireLocations
    { get; set; } = [];

    public List<Guid> IncludedCalcAreas { get; set; } = [];

    public bool InScene(Guid id)
    {
        return IncludedLuminaireLocations.ContainsKey(id) || IncludedCalcAreas.Contains(id);
    }
}
