using Display.Import;

namespace Display
{
/// <summary>
/// Carries an unsigned id, the only state this type declares.
/// </summary>
public class Viewport : zRoot.awa {
	private uint id;
	}
}// Display
