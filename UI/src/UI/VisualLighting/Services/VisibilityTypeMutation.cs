namespace UI.VisualLighting.Services;

using System.Collections.Generic;

/// <summary>
/// Describes a visibility mutation that can be applied to element types.
/// </summary>
public sealed record VisibilityTypeMutation(
    IReadOnlyCollection<long> TargetTypeIds,
    bool IsVisible,
    string DisplayName,
    long? CategoryIdToEnable,
    IReadOnlyCollection<long>? HiddenSiblingTypeIds);
