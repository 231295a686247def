using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The lighting-fixture schedule views of the project page (see <see cref="IScheduleService"/>).
/// </summary>
public sealed class ScheduleService : IScheduleService
{
}
