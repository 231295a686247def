using System;
using System.Threading;

namespace UI.VisualLighting.Helpers;

/// <summary>Exception rules shared by the add-in's catch blocks.</summary>
public static class Ex
{
    /// <summary>Failures the process cannot recover from; they are never swallowed.</summary>
    public static bool IsCritical(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or ThreadAbortException or InvalidProgramException;
}
