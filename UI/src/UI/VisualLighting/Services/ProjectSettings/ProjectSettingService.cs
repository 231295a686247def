using System;

namespace UI.VisualLighting.Services;

/// <summary>Makes the ids the settings rows are keyed by.</summary>
public static class ProjectSettingService
{
    /// <summary>A new id.</summary>
    public static ProjectSettingValue GenerateId() => new(Guid.NewGuid().ToString("D"));
}
