/*
 * Declares the internal Container_Convert class in Display.Utilities; it has no members.
 */
namespace Display.Utilities;

internal class Container_Convert
{
}
