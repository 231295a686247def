using System;

namespace UI.VisualLighting.Services;

/// <summary>A settings value holding the id of the scene an element belongs to.</summary>
public sealed class ElementGuidStateMbr : StateMbr
{
    public Guid? ElementGuidValue { get; private set; }

    internal override void Read(string text) => ElementGuidValue = Guid.TryParse(text, out var g) ? g : null;
}
