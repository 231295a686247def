/*
 * Declares the public Transform class in Display.Math; it has no members.
 */
namespace Display.Math;

public class Transform
{
}
