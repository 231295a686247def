namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Marks the view model that decides the phasing rule of an export. No caller reaches a member
/// through it.
/// </summary>
public interface IPhasingPolicyContext
{
}
