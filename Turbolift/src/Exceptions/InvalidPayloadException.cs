namespace Turbolift.Exceptions
{
  /// <summary>
  /// Represents errors that occur when data sent through the NamedPipe is there but is not a valid payload. It could exceed the maximum number of bytes. Or it could be invalid because it represents an unexpected object i.e. an unexpected model, etc.
  /// </summary>
  public class InvalidPayloadException : Exception
  {
    /// <summary>
    /// Payload received through the pipe that is present but invalid, such as oversized or of an
    /// unexpected type.
    /// </summary>
    public InvalidPayloadException() { }

    public InvalidPayloadException(string message)
        : base(message)
    { }

    public InvalidPayloadException(string message, Exception inner)
        : base(message, inner)
    { }
  }
}
