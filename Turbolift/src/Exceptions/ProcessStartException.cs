using System;

namespace Turbolift.Exceptions
{
  /// <summary>
  /// Represents errors that occur when a process fails to start.
  /// </summary>
  public class ProcessStartException : Exception
  {
    /// <summary>
    /// Thrown when a process fails to start; the inner exception keeps the cause.
    /// </summary>
    public ProcessStartException() { }

    public ProcessStartException(string message)
        : base(message)
    { }

    public ProcessStartException(string message, Exception inner)
        : base(message, inner)
    { }
  }
}
