using System;
using System.Threading;

namespace WarpBridge.Engine
{
    /// <summary>
    /// Defines a lighweight wrapper around <see cref="Thread"/> for running background tasks
    /// </summary>
    internal class DefaultServerThreadRunner : IServerThreadRunner
    {
        /// <summary>
        /// Creates and starts a background <see cref="Thread"/> with a specified thread body
        /// </summary>
        /// <param name="threadBody"><see cref="Action"/> to peform as the thread</param>
        /// <param name="threadName">Name of the thread for thread view tracking</param>
        public Thread Start(Action threadBody, string threadName)
        {
            // The thread is not set as background, so a running body keeps the process alive until
            // it returns.
            var thread = new Thread(() => threadBody.Invoke()) { Name = threadName };
            // The thread is started before it is returned, so callers get a running thread.
            thread.Start();
            return thread;
        }
    }
}
