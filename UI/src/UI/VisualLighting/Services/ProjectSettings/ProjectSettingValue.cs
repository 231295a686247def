using System;

namespace UI.VisualLighting.Services;

/// <summary>A stored settings value read as an id.</summary>
public sealed class ProjectSettingValue
{
    public ProjectSettingValue(string? text) => Text = text;

    public string? Text { get; }

    public Guid? GuidValue => Guid.TryParse(Text, out var g) ? g : null;
}
