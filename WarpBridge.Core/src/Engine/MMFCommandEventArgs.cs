/*
 * Wraps an MMFCommand so it can be raised through a standard EventHandler.
 */
namespace WarpBridge.Engine;

internal class MMFCommandEventArgs : EventArgs
{
	public MMFCommand Command { get; set; }

	public MMFCommandEventArgs(MMFCommand command)
	{
		Command = command;
	}
}
