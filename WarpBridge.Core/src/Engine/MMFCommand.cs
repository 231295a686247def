/*
 * Carries one command read from the shared file: its int code, a 64-bit value, a text payload and
 * the engine status attached when it arrived.
 */
namespace WarpBridge.Engine;

internal class MMFCommand
{
    public int CommandCode { get; set; }
    public long CommandValue { get; set; }
    public string CommandString { get; set; }
    public MMFEngineStatus EngineStatus { get; set; }

    public MMFCommand(int commandCode, long commandValue, string commandString, MMFEngineStatus engineStatus)
    {
        CommandCode = commandCode;
        CommandValue = commandValue;
        CommandString = commandString;
        EngineStatus = engineStatus;
    }
}
