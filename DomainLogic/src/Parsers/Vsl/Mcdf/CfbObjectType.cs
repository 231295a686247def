namespace DomainLogic.Parsers.Vsl.Mcdf
{
    /// <summary>
    /// Directory entry types of a compound file; value 5 marks the single root storage entry.
    /// </summary>
    internal enum CfbObjectType : byte
    {
        Unknown = 0,
        Storage = 1,  // Directory in VBA
        Stream = 2,   // File in VBA
        RootStorage = 5
    }
}
