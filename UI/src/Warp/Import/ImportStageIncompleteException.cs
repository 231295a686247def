using System;

namespace Warp.Import;

/// <summary>
/// Thrown when a named import stage could not be completed.
/// </summary>
internal sealed class ImportStageIncompleteException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it.
    /// </summary>
    public ImportStageIncompleteException(string message)
        : base(message)
    {
    }
}
