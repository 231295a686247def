namespace DomainLogic.Services;

/// <summary>
/// Per-mesh (or per-block-definition) surface classification result from autoclassification.
/// </summary>
public class MeshClassification
{
    /// <summary>The ImportedMesh or BlockDefinition ID.</summary>
    public required Guid MeshId { get; init; }

    /// <summary>The classified surface type.</summary>
    public required SurfaceType SurfaceType { get; init; }

    /// <summary>How the classification was derived.</summary>
    public required ClassificationSource Source { get; init; }

    /// <summary>If non-null, this classification was applied to a block definition affecting all instances of that block.</summary>
    public Guid? BlockDefinitionId { get; init; }
}
