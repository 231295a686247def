using System;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>Progress of loading calculation results: how many of how many are done.</summary>
public sealed class ResultProgressEventArgs : EventArgs
{
    public ResultProgressEventArgs(int completed, int total)
    {
        Completed = completed;
        Total = total;
    }

    public int Completed { get; }

    public int Total { get; }
}
