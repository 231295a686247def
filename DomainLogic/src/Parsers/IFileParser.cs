using DomainData.Project;

namespace DomainLogic.Parsers
{
    /// <summary>
    /// Common interface for AGi32 (.dsn), VSL (.drw), and VSX (.sdc) file parsers.
    /// </summary>
    public interface IFileParser
    {
        /// <summary>
        /// Returns the parsed entities as one change tied to the given drawing id.
        /// </summary>
        EntityChange ParseFile(string sourceIdentifier, string filename, System.Guid drawingId);
    }
}
