/*
 * Declares the public SplineTess class in Display.Tessellate; it has no members.
 */
namespace Display.Tessellate;

public class SplineTess
{
}
