/*
 * Holds one engine status snapshot: its status value, an integer progress reading and a text
 * message.
 */
namespace WarpBridge.Engine;

internal class MMFStatus
{
	public MMFEngineStatus StatusCode { get; set; }
	public int Progress { get; set; }
	public string Message { get; set; }

	public MMFStatus(MMFEngineStatus statusCode, int progress, string message)
	{
		StatusCode = statusCode;
		Progress = progress;
		Message = message;
	}
}
