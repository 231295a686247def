namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A room of the calculation results read from the host schedule (<see cref="ProjectViewModel.Rooms" />). No caller reads a member of it yet.</summary>
public sealed class RoomItem
{
}
