using System;
using System.Threading.Tasks;

namespace UI.VisualLighting.Services;

/// <summary>
/// Runs host work against a captured document context. The caller is on the host's API context already (the
/// in-memory host has no thread of its own), so the work runs at once.
/// </summary>
public static class RevitTaskRunner
{
    public static Task<T> Post<T>(Func<RevitDocumentContext, Task<T>> work, RevitDocumentContext context) => work(context);
}
