/*
 * Server-side pipe contract that adds the endpoint it serves, open and connected state, a read
 * queue with a lock object beside it, and senders for strings, commands and boolean responses.
 */
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace Turbolift
{
  public interface IServerPipeConnection : IBasePipeConnection
  {
    WarpComponent EndPoint { get; }
    bool IsClosed { get; }
    bool IsConnected { get; }
    object ReadLock { get; }
    Queue<PipeCommand> ReadQueue { get; }

    void SendString(WarpComponent target, string text);
    void SendCommand(WarpCommand command, WarpPayloadType payloadType = WarpPayloadType.NONE, byte[] payload = null);
    void SendResponse(bool response);
  }
}
