using System;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Tears a module's context down when the host asks for it (the document is closing). The owner
/// attaches the hook once and is told through <see cref="TeardownRequested"/>.
/// </summary>
public interface IModuleContextTeardown
{
    /// <summary>Raised when the host asks for the module context to be torn down.</summary>
    event EventHandler? TeardownRequested;

    /// <summary>Starts listening for the host's teardown request (document closing).</summary>
    void AttachRequestHook();
}
