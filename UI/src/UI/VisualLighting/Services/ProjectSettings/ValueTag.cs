namespace UI.VisualLighting.Services;

/// <summary>A settings value holding text.</summary>
public sealed class ValueTag : StateMbr
{
    public string? Value { get; private set; }

    internal override void Read(string text) => Value = text;
}
