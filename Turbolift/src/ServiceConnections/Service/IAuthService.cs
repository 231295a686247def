/*
 * A protobuf-net gRPC service contract named "Warp.Auth", with one awaitable authentication call
 * and one synchronous status query.
 */
using System.Threading.Tasks;
using ProtoBuf.Grpc.Configuration;

namespace Turbolift.ServiceConnections.Service;

[Service("Warp.Auth")]
public interface IAuthService
{
  [Operation]
  ValueTask<WarpClasses.WarpAuthResult> ConnectWaitForAuth();

  [Operation]
  WarpClasses.WarpAuthResult GetAuthStatus();
}
