/*
 * Factory that returns a new ClientConnectionNet8 on every call.
 */
namespace Turbolift.ServiceConnections
{
    public static class ClientConnection
    {
        public static IClientConnection Create()
        {
            return new ClientConnectionNet8();
        }
    }
}
