/*
 * Reports a named step's processed-item count with its warning and error messages.
 */
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace DomainLogic.Parsers.Warp
{
    internal interface IResult
    {
        List<string> Warnings { get; }
        List<string> Errors { get; }
        int ProcessedCount { get; }
        string Name { get; }
    }
}
