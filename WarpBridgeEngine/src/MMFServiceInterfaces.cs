/*
 * Seams that let the MMF service run against fakes: the service contract, the creation and opening
 * of mapped files, and how its server loop thread is started.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace WarpBridge.Engine
{
    internal interface IIPC_MMF_Service : IDisposable
    {
        /// <summary>
        /// The service only stores this value and never assigns it itself.
        /// </summary>
        System.Nullable<int> ClientId { get; set; }
        bool HandshakeComplete { get; }
        string MMFName { get; }
        bool SendResult(string value);
        bool SendResult(long value);
        bool SendCommand(int CommandCode, string CommandData);
        bool SendCommand(int CommandCode);
        MMFModelState ReadModelState();
        MMFEngineStatus ReadEngineStatus();
        event EventHandler<MMFCommandEventArgs> ReceivedCommand;
        event EventHandler<MMFStatusEventArgs> StatusUpdated;
    }

    /// <summary>
    /// Factory for creating or opening memory-mapped files.
    /// </summary>
    internal interface IMemoryMappedFileFactory
    {
        /// <summary>
        /// The service calls CreateNew once, on its server thread, for a 4096-byte read-write file;
        /// if that throws, the loop never runs.
        /// </summary>
        MemoryMappedFile CreateNew(string name, long size, MemoryMappedFileAccess access);
        MemoryMappedFile OpenExisting(string name, MemoryMappedFileRights rights);
    }

    /// <summary>
    /// Runs the dashboard's server loop.
    /// </summary>
    internal interface IServerThreadRunner
    {
        /// <summary>
        /// Must return the thread it started, because the service keeps it, refuses sends and reads
        /// while it is null, and joins it on Dispose.
        /// </summary>
        Thread Start(Action threadBody, string threadName);
    }
}
