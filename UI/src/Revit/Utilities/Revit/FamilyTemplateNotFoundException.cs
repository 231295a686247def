using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Revit.Utilities.Revit
{
    /// <summary>
    /// Thrown when a required Revit <c>.rft</c> family template cannot be located in the
    /// preferred <c>FamilyTemplatePath</c> setting or in any of the searched directories.
    ///
    /// The exception message lists every candidate filename that was acceptable, the
    /// path of <c>FamilyTemplatePath</c>, and every directory that was checked — so an
    /// operator can tell at a glance whether the configured path is wrong or no searched
    /// directory contains the template.
    /// </summary>
    public sealed class FamilyTemplateNotFoundException : FileNotFoundException
    {
        /// <summary>
        /// Path of the configured (preferred) template directory.
        /// </summary>
        public string ConfiguredTemplatePath { get; }

        /// <summary>
        /// Filenames the caller was willing to load — typically a one-file list
        /// containing the requested template, but kept as a list so the message
        /// rendering does not need to know the call-site shape.
        /// </summary>
        public IReadOnlyList<string> CandidateFileNames { get; }

        /// <summary>
        /// Every directory that was checked. Provided so callers can produce richer
        /// end-user diagnostics without having to re-derive the candidate list.
        /// </summary>
        public IReadOnlyList<string> ProbedDirectories { get; }

        /// <summary>
        /// Both lists must be non-null, since string.Join and ToArray are called on them; an empty
        /// candidate list leaves FileName null through FirstOrDefault.
        /// </summary>
        internal FamilyTemplateNotFoundException(string configuredTemplatePath,
            IReadOnlyList<string> candidateFileNames,
            IReadOnlyList<string> probedDirectories)
            : base(
                $"Required Revit family template was not found. " +
                $"Looked for [{string.Join(", ", candidateFileNames)}]; " +
                $"FamilyTemplatePath is '{configuredTemplatePath}'; " +
                $"searched: {string.Join("; ", probedDirectories)}.",
                candidateFileNames.FirstOrDefault())
        {
            // The message is built in the base call from the caller's lists before these copies
            // are taken, so the message and the properties agree only if the caller does not
            // change its lists in between.
            ConfiguredTemplatePath = configuredTemplatePath;
            // ToArray takes a snapshot so later changes to the caller's list do not alter what the
            // exception reports.
            CandidateFileNames = candidateFileNames.ToArray();
            ProbedDirectories = probedDirectories.ToArray();
        }
    }
}
