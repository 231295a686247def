namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>One lighting-fixture type as the document holds it now: its type id, family and type names, and how many instances it has.</summary>
    public sealed record LightingFixtureLiveTypeSnapshot(long TypeId, string FamilyName, string TypeName, int InstanceCount);
}
