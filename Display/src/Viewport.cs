/*
 * Declares a viewport that inherits its display base and stores an unsigned id.
 */
using Display.Import;

namespace Display
{
public class Viewport : zRoot.DisplayOwnedObject {
	private uint id;
	}
}// Display
