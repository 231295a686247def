namespace DomainLogic;

/// <summary>
/// Provides data for engine error events raised by the DomainLogic layer.
/// </summary>
public record EngineErrorEventArgs
{
    public EngineErrorEventArgs(string Message, string Source, Exception? Exception = null)
    {
        // Parameters share the property names, so "this." is required; without it each parameter
        // would assign to itself.
        this.Message = Message;
        this.Source = Source;
        this.Exception = Exception;
    }
	/// <summary>Gets a human readable error message.</summary>
	public string Message { get; init; }
	/// <summary>Gets the component that raised the error.</summary>
	public string Source { get; init; }
	/// <summary>Gets the optional underlying exception.</summary>
	public Exception? Exception { get; init; }

    /// <summary>
    /// Out order matches the constructor, so "var (message, source, ex) = args" unpacks in that
    /// order.
    /// </summary>
    public void Deconstruct(out string Message, out string Source, out Exception? Exception)
    {
        Message = this.Message;
        Source = this.Source;
        Exception = this.Exception;
    }
}
