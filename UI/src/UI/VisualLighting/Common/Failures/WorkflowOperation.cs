/*
 * Names the two workflow directions, with Export as the default 0.
 */
namespace UI.VisualLighting.Common.Failures
{
    internal enum WorkflowOperation
    {
        Export = 0,
        Import = 1
    }
}
