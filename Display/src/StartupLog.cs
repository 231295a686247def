/*
 * Declares the internal StartupLog class in the Display namespace; it has no members.
 */
namespace Display;

internal class StartupLog
{
}
