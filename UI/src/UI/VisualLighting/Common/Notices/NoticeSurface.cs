/*
 * Names the two pages that can show a notice; ExportPage is the default.
 */
namespace UI.VisualLighting.Common.Notices
{
    public enum NoticeSurface
    {
        ExportPage = 0,
        AccountPage = 1
    }
}
