/*
 * A disposable connection that can await authentication or report its current authentication
 * status.
 */
using System;
using System.Threading.Tasks;

namespace Turbolift.ServiceConnections;

public interface IClientConnection : IDisposable
{
  ValueTask<WarpClasses.WarpAuthResult> ConnectWaitForAuth();

  WarpClasses.WarpAuthResult GetAuthStatus();
}
