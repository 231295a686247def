using System;

namespace UI.VisualLighting.Services;

/// <summary>A settings value holding an id.</summary>
public sealed class GuidStateMbr : StateMbr
{
    public Guid? Value { get; private set; }

    internal override void Read(string text) => Value = Guid.TryParse(text, out var g) ? g : null;
}
