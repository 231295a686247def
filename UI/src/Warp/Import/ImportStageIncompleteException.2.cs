/*
 * Signals, as an InvalidOperationException with a message, that an import stage did not finish.
 */
namespace Warp.Import;

internal sealed class ImportStageIncompleteException : InvalidOperationException
{
    public ImportStageIncompleteException(string message)
        : base(message)
    {
    }
}
