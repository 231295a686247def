/*
 * Contract shared by pipe connections: cancellation, a close flag, command sending and closing.
 */
using System.Threading;

namespace Turbolift
{
  public interface IBasePipeConnection
  {
    CancellationToken CancelToken { get; }
    bool CloseRequested { get; }
    void SendCommand(PipeCommand pipeCommand);
    void Close();
  }
}
