/*
 * Declares an empty internal xml_ViewSettings class in Display.IO.Tools.
 */
using Display.Math;

namespace Display.IO.Tools
{
    internal class xml_ViewSettings
    {
    }
}
