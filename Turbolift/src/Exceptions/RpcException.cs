/*
 * Exceptions for failed RPC calls; RpcTimeoutException derives from RpcException, so catching the
 * base type also catches timeouts.
 */
namespace Turbolift.Exceptions
{
  public class RpcException : Exception
  {
    public RpcException(string message) : base(message) { }
    public RpcException(string message, Exception innerException) : base(message, innerException) { }
  }

  public class RpcTimeoutException : RpcException
  {
    public string Method { get; }
    public TimeSpan Timeout { get; }

    /// <summary>
    /// The message uses TotalSeconds; for example, a 2.5-second timeout reads "timed out after
    /// 2.5s".
    /// </summary>
    public RpcTimeoutException(string method, TimeSpan timeout)
        : base($"RPC call '{method}' timed out after {timeout.TotalSeconds}s")
    {
      Method = method;
      Timeout = timeout;
    }
  }
}
