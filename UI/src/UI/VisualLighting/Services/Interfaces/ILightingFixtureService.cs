namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The lighting fixtures of the active document.</summary>
public interface ILightingFixtureService
{
    /// <summary>How many lighting-fixture types (family symbols) the active document holds; 0 without one.</summary>
    int GetLampTypeCount();
}
