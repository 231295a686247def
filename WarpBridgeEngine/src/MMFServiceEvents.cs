/*
 * Payloads for the two events the MMF service raises: a command read from the engine's command
 * region, and a snapshot of the engine's status.
 */
using System;

namespace WarpBridge.Engine
{
    internal class MMFCommandEventArgs : EventArgs
    {
        public MMFCommandEventArgs(MMFCommand command)
        {
            Command = command;
        }
        public MMFCommand Command { get; set; }
    }
    /// <summary>
    /// For the handshake and create-MMF codes only CommandValue is filled, read as a 64-bit value;
    /// every other code fills CommandString from the 128-byte data buffer instead.
    /// </summary>
    internal class MMFCommand
    {
        public MMFCommand(int commandCode, long commandValue, string commandString, MMFEngineStatus engineStatus)
        {
            CommandCode = commandCode;
            CommandValue = commandValue;
            CommandString = commandString;
            EngineStatus = engineStatus;
        }
        public int CommandCode { get; set; }
        public long CommandValue { get; set; }
        public string CommandString { get; set; }
        /// <summary>
        /// Status at the time the command was read; while the engine reports terminating, the
        /// status it had before that is passed instead.
        /// </summary>
        public MMFEngineStatus EngineStatus { get; set; }
    }

    internal class MMFStatusEventArgs : EventArgs
    {
        public MMFStatusEventArgs(MMFStatus status)
        {
            Status = status;
        }
        public MMFStatus Status { get; set; }
    }

    /// <summary>
    /// Raised only when the status code or the progress differs from the cached values, so a change
    /// in Message alone raises nothing.
    /// </summary>
    internal class MMFStatus
    {
        public MMFStatus(MMFEngineStatus statusCode, int progress, string message)
        {
            StatusCode = statusCode;
            Progress = progress;
            Message = message;
        }
        public MMFEngineStatus StatusCode { get; set; }
        public int Progress { get; set; }
        public string Message { get; set; }
    }
}
