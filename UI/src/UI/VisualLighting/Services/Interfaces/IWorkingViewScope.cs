/*
 * Exposes one settable view id as a nullable long, so it can hold null.
 */
namespace UI.VisualLighting.Services.Interfaces;

public interface IWorkingViewScope
{
    long? ViewId { get; set; }
}
