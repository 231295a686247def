/*
 * Implements IClientConnection over a gRPC channel to a fixed local endpoint. A code-first auth
 * service proxy is built on that channel, and both auth methods simply forward to it.
 */
using Grpc.Net.Client;
using ProtoBuf.Grpc.Client;
using Turbolift.WarpClasses;
using Turbolift.ServiceConnections.Service;

namespace Turbolift.ServiceConnections
{
    internal class ClientConnectionNet8 : IClientConnection, IDisposable
    {
        private readonly GrpcChannel channel;
        private readonly IAuthService auth;

        public ClientConnectionNet8()
        {
            channel = GrpcChannel.ForAddress("http://localhost:5295");
            auth = GrpcClientFactory.CreateGrpcService<IAuthService>(channel);
        }

        public ValueTask<WarpAuthResult> ConnectWaitForAuth()
        {
            return auth.ConnectWaitForAuth();
        }

        public WarpAuthResult GetAuthStatus()
        {
            return auth.GetAuthStatus();
        }

        /// <summary>
        /// Disposing closes the channel, and the auth proxy built on it depends on that channel.
        /// </summary>
        public void Dispose()
        {
            channel.Dispose();
        }
    }
}
