/*
 * Wraps an MMFStatus so status changes can be raised as EventHandler events.
 */
namespace WarpBridge.Engine;

internal class MMFStatusEventArgs : EventArgs
{
	public MMFStatus Status { get; set; }

	public MMFStatusEventArgs(MMFStatus status)
	{
		Status = status;
	}
}
