using System.Collections.Generic;

namespace UI.VisualLighting.Services;

/// <summary>Which type of each fixture family is current when the user rotates through the family's types.</summary>
public sealed class FixtureTypeRotation
{
    private readonly Dictionary<long, int> _currentIndexByFamily = new();

    /// <summary>Every family starts again at its first type.</summary>
    public void ResetCache() => _currentIndexByFamily.Clear();
}
