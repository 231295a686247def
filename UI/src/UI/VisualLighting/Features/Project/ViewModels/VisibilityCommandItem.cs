namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// One show/hide command for the host: a whole category (no type or instance id), the types of a
/// category (<see cref="TypeIdLong"/>) or one instance (<see cref="InstanceIdLong"/>).
/// </summary>
public sealed record VisibilityCommandItem(
    long categoryIdLong,
    long ownerFamilyIdLong,
    long? typeIdLong,
    long? instanceIdLong,
    bool visible)
{
    public long CategoryIdLong => categoryIdLong;
    public long OwnerFamilyIdLong => ownerFamilyIdLong;
    public long? TypeIdLong => typeIdLong;
    public long? InstanceIdLong => instanceIdLong;
    public bool Visible => visible;
}
