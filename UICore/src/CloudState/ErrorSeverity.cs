namespace UICore.CloudState
{
    /// <summary>How serious the service rates a reported error.</summary>
    public enum ErrorSeverity
    {
        low,
        meduim,
        high
    }
}
