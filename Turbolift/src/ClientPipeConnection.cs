using System.ComponentModel;
using System.IO.Pipes;
using System.Diagnostics;
using System.Timers;
using System.Collections.Concurrent;
using Turbolift.Exceptions;
using Turbolift.WarpClasses;

namespace Turbolift
{
    /// <summary>
    /// Manages the communication pipe between the client and the bridge
    /// </summary>
    public class ClientPipeConnection : BasePipeConnection, IClientBridgeConnection
    {
        /// <summary>
        /// Event handler pinged when the client receives a command
        /// </summary>
        public event EventHandler ReceiveCommand;

        /// <summary>
        /// Event handler pinged when the client receives data
        /// </summary>
        public event IClientBridgeConnection.ReceiveDataEventHandler ReceiveData;

        /// <summary>
        /// The system target to wait for, used when checking if a system is connect to the pipe
        /// </summary>
        private WarpComponent? _listeningTo;

        /// <summary>
        /// Both RPC handlers run on the read thread, so a slow handler delays every later message
        /// on the pipe.
        /// </summary>
        private System.Action<PipeCommand> _rpcResponseHandler;
        private System.Action<PipeCommand> _rpcRequestHandler;

        /// <summary>
        /// The timer used when waiting to connect to the write thread
        /// </summary>
        private System.Timers.Timer _listenTimer = new System.Timers.Timer() { Interval = 1000, AutoReset = false };
        /// <summary>
        /// Progress callbacks only refresh activity once a single message has carried at least this
        /// many bytes, so small messages count once, after they are deserialized.
        /// </summary>
        private const int LargeTransferActivityThresholdBytes = 4096;
        /// <summary>
        /// A ping is held open by ongoing traffic for at most this long before the target is
        /// reported closed.
        /// </summary>
        private static readonly TimeSpan MaxPingWait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Upper bound on how long a terminal read failure waits for the worker to deliver the
        /// queued CLOSED status before cancelling.
        /// </summary>
        private static readonly TimeSpan ClosedDrainTimeout = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan DefaultAckTimeout = TimeSpan.FromSeconds(30);
        private long _pingStartedTicks = 0;
        private const int ClosedDrainPollMilliseconds = 50;
        /// <summary>
        /// Starts the read thread, the write thread and the worker at once; each connect loop
        /// retries every two seconds until connected or cancelled.
        /// </summary>
        public ClientPipeConnection(Guid guid, WarpComponent caller)
        {

            _processGuid = guid;
            _endPoint = caller;
            _cancelToken = _cancellationTokenSource.Token;

            _listenTimer.Elapsed += _listenTimer_Elapsed;

            // The read thread opens "Bridge2<endpoint>" In and the write thread "<endpoint>2Bridge"
            // Out, matching the bridge's two single-instance server streams.
            _readThread = new Thread(ClientReadThread);
            _readThread.Start();
            _writeThread = new Thread(ClientWriteThread);
            _writeThread.Start();
            //Worker thread is used to de-serialize commands while return the respobse
            //Note that with BackgroundWorker, without using ReportProgress, it will continue to run until the thread close, so does the connection
            var worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
            };
            // ProgressChanged is raised through the worker, so events reach subscribers on the
            // context captured when RunWorkerAsync was called rather than on the read thread.
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Checks if the client is connected to the pipe
        /// </summary>
        /// <returns>Whether the client is connected to the pipe</returns>
        public bool IsConnected()
        {
            // Reports only that shutdown has not begun; it stays true while the pipes are still
            // trying to connect.
            return !_cancelToken.IsCancellationRequested;
        }

        /// <summary>
        /// Requests the status of a system on the pipe
        /// </summary>
        /// <param name="target">The system to query</param>
        public void RequestStatus(WarpComponent target)
        {
            Ping(target);
        }

        /// <summary>
        /// Sends data to a system
        /// </summary>
        /// <param name="data">The data to send</param>
        /// <param name="target">The target to send it to</param>
        /// <exception cref="InvalidPayloadException">Thrown when the data is not valid</exception>
        public void SendData(object data, WarpComponent target)
        {
            // Supported payloads are string, bool and the two document types; anything else,
            // including null, throws before anything is queued.
            if (data is string)
            {
                SendCommand(WarpCommand.RECEIVEDATA, target, WarpPayloadType.STRING, ((string)data).ToBytes());
            }
            else if (data is bool)
            {
                SendCommand(WarpCommand.RECEIVEDATA, target, WarpPayloadType.BOOL, ((bool)data).ToBytes());
            }
            else if (data is WarpRevitDocument)
            {
                SendCommand(WarpCommand.RECEIVEDATA, target, WarpPayloadType.WARPREVITDOC, ((WarpRevitDocument)data).Serialize());
            }
            else if (data is WarpClasses.WarpDesignerDocument)
            {
                SendCommand(WarpCommand.RECEIVEDATA, target, WarpPayloadType.WARPDESIGNERDOC, ((WarpClasses.WarpDesignerDocument)data).Serialize());
            }
            else
            {
                if (data is null)
                    throw new InvalidPayloadException("Payload was null");
                throw new InvalidPayloadException(data.GetType().FullName + " is not a valid payload type");
            }
        }

        /// <summary>
        /// Broadcasts a status to all systems on the pipe
        /// </summary>
        /// <param name="status">The status to broadcast</param>
        public void BroadcastStatus(WarpStatus status)
        {
            SendCommand(WarpCommand.STATUS, WarpComponent.ALL, WarpPayloadType.STATUS, status.ToBytes());
        }

        /// <summary>
        /// Back ground thread for reading the client pipe
        /// </summary>
        private async void ClientReadThread()
        {
            //Try to connect to read pipe
            string pipeName = _processGuid + "_Bridge2" + _endPoint;
            NamedPipeClientStream clientReadPipe = new NamedPipeClientStream(
                          ".",
                          pipeName,
                          PipeDirection.In);
            // The loop also ends on cancellation while still unconnected, after which the read
            // loop is skipped and the pipe is closed.
            while (!clientReadPipe.IsConnected && !_cancelToken.IsCancellationRequested)
            {
                try
                {
                    Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Trying {_endPoint} connection to Client read thread");
                    clientReadPipe.Connect(2000);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {_endPoint} connection failed");
                    // Ignore any errors during connection attempts
                }
            }
            Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {_endPoint} connected to Client read thread");


            try
            {
                //Read the stream from pipe
                int nextMessageLength = 0;
                var byteStream = new ByteStream(clientReadPipe);
                while (!_cancelToken.IsCancellationRequested)
                {
                    int receivedThisMessage = 0;
                    // Once cancellation is requested a fresh 100 ms token is used, so a final read
                    // cannot block forever.
                    var data = await byteStream.ReadStream(_cancelToken.IsCancellationRequested ? new CancellationTokenSource(100).Token : _cancelToken, bytesRead =>
                    {
                        receivedThisMessage += bytesRead;
                        // Poll often enough to keep detecting activity
                        if (receivedThisMessage >= LargeTransferActivityThresholdBytes)
                        {
                            MarkActivity();
                        }
                    });

                    //incase data length mismatch
                    if (data.Length < PipeCommand.MinSize)
                    {
                        // A short or empty read is treated as a length mismatch; the loop waits a
                        // second and reads again rather than failing.
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    
                    var command = PipeCommand.Deserialize(data,out nextMessageLength);
                    MarkActivity();
                    Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Read from stream {command.Command} from {command.Source} to {command.Target}");
                    // An ACKNOWLEDGE carrying a correlation id completes the matching
                    // SendCommandAsync and is never queued for events. An empty payload means
                    // Acknowledged, otherwise the payload holds the status. RPC requests and
                    // responses carry correlation ids too and go to their handlers below.
                    if(command.Command == WarpCommand.ACKNOWLEDGE && command.CorrelationId != null)
                    {
                        TaskCompletionSource<AcknowledgmentStatus> tcs;
                        if (_pendingAcks.TryRemove(command.CorrelationId, out tcs))
                        {
                            if (command.Payload == null || command.Payload.Length == 0)
                            {
                                tcs.TrySetResult(AcknowledgmentStatus.Acknowledged);

                            }
                            else
                            {
                                var ackStatus = command.Payload.FromBytes<WarpClasses.AcknowledgmentStatus>();
                                tcs.TrySetResult(ackStatus);
                            }
                        }
                    }
                    else if(command.Command == WarpCommand.PINGRESPONSE)
                    {
                        // A ping response clears the target, so the next timer tick sees nothing
                        // pending and reports no CLOSED status.
                        lock (_readLock)
                        {
                            _listeningTo = null;
                        }
                    }
                    else if (command.Command == WarpCommand.RPC_RESPONSE)
                    {
                        _rpcResponseHandler?.Invoke(command);
                    }
                    else if (command.Command == WarpCommand.RPC_REQUEST)
                    {
                        _rpcRequestHandler?.Invoke(command);
                    }
                    else
                    {
                        //Put in read queue
                        lock (_readLock)
                        {
                            _readQueue.Enqueue(command);
                        }
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Read Operation canceled");
                //Do nothing becaused operation was canceled
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Read Error {ex}");
                // Only unexpected errors report the bridge as closed; a cancelled read ends
                // silently.
                HandleTerminalReadFailure();
            }

            Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {pipeName} closed");
            clientReadPipe.Close();

            // Ending the read loop for any reason shuts down the whole connection, including the
            // write thread and worker.
            if (!_cancelToken.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Background thread for writing to the pipe
        /// </summary>
        private async void ClientWriteThread()
        {
            //Try to connect to write pipe
            string pipeName = _processGuid + "_" + _endPoint + "2Bridge";
            NamedPipeClientStream clientWritePipe = new NamedPipeClientStream(
                          ".",
                          pipeName,
                          PipeDirection.Out);
            while (!clientWritePipe.IsConnected && !_cancelToken.IsCancellationRequested)
            {
                try
                {
                    Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Trying {_endPoint} connection to Client write thread");
                    clientWritePipe.Connect(2000);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {_endPoint} connection failed");
                    // Ignore any errors during connection attempts
                }
            }
            Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {_endPoint} connected to Client write thread");
            
            try
            {
                var byteStream = new ByteStream(clientWritePipe);
                while (!_cancelToken.IsCancellationRequested)
                {
                    PipeCommand commandToSend = null;
                    //If command to send then send it
                    lock (_writeLock)
                    {
                        if (_writeQueue.Count > 0)
                        {
                            commandToSend = _writeQueue.Dequeue();
                        }
                    }
                    if (commandToSend != null)
                    {
                        Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Write to stream {commandToSend.Command} to {commandToSend.Target} from {commandToSend.Source}");
                        var ser = commandToSend.Serialize();
                        var sentProgress = ser.Length >= LargeTransferActivityThresholdBytes
                            ? new Action<int>(_ =>
                            {
                                MarkActivity();
                            })
                            : null;
                        await byteStream.WriteStream(ser, default, sentProgress);
                    }

                    // Sleeps up to 100 ms between dequeues, but wakes at once when cancelled. A
                    // queued command can therefore wait up to 100 ms before it is sent.
                    _cancelToken.WaitHandle.WaitOne(100);
                }
            }
            catch (OperationCanceledException ex)
            {
                Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Write operation canceled");
                //Do nothing becaused operation was canceled
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Write error {ex}");

            }

            Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: {pipeName} closed");
            clientWritePipe.Close();
        }

        /// <summary>
        /// Event handler when the background thread reports progress
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // SHUTDOWN is handled here rather than raised to subscribers.
            if (e.UserState is PipeCommand command)
            {
                if (command.Command == WarpCommand.RECEIVEDATA)
                {
                    ReceiveData?.Invoke(command.GetData(), new ReceiveDataEventArgs(command.Source, command.PayloadType.GetValueOrDefault()));
                }
                else if (command.Command == WarpCommand.SHUTDOWN)
                {
                    Close();
                }
                else
                    ReceiveCommand?.Invoke(command, new EventArgs());
            }
        }

        /// <summary>
        /// Background thread for reading and writing to the pipe wnd doing respective events
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var thisWorker = sender as BackgroundWorker;
            if (thisWorker != null)
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    //If command to read then complete it and return to progress changed
                    lock (_readLock)
                    {
                        // ReportProgress is called while holding the read lock, so readers that
                        // enqueue must wait until it returns.
                        if (_readQueue.Count > 0)
                        {
                            PipeCommand readCommand = _readQueue.Dequeue();

                            thisWorker.ReportProgress(0, readCommand);
                        }
                    }
                    _cancelToken.WaitHandle.WaitOne(100);
                }
            }
        }

        /// <summary>
        /// Ping the target to see if it is connected
        /// </summary>
        /// <param name="target">The target being pinged</param>
        internal void Ping(WarpComponent target)
        {
            // The target is set before the request is sent so that a quick response cannot be
            // overwritten by this assignment.
            lock (_readLock)
            {
                _listeningTo = target;
            }
            Interlocked.Exchange(ref _pingStartedTicks, DateTime.UtcNow.Ticks);
            SendCommand(WarpCommand.PINGREQUEST, target);
            _listenTimer.Start();
        }

        /// <summary>
        /// Elapsed method of the timer, used to check if there is a target on the pipe
        /// </summary>
        private void _listenTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            WarpComponent? target;
            lock (_readLock)
            {
                target = _listeningTo;
            }
            if (target != null)
            {
                // The wait is extended one interval at a time while bytes keep arriving, but never
                // beyond MaxPingWait measured from the ping's start. For example, with 1 s ticks
                // and steady traffic, CLOSED is enqueued on the first tick after 30 s.
                var recentActivity = TimeSinceLastActivity < TimeSpan.FromMilliseconds(_listenTimer.Interval);
                var withinPingWindow = DateTime.UtcNow.Ticks - Interlocked.Read(ref _pingStartedTicks) < MaxPingWait.Ticks;
                if (recentActivity && withinPingWindow)
                {
                    _listenTimer.Start();
                    return;
                }

                EnqueueSyntheticClosed(target.Value);
                _listenTimer.Stop();
            }
        }

        /// <summary>
        /// Enqueues a STATUS CLOSED from the given source so subscribers see it through the normal
        /// ReceiveCommand path.
        /// </summary>
        private void EnqueueSyntheticClosed(WarpComponent source)
        {
            lock (_readLock)
            {
                var pipeCommand = new PipeCommand()
                {
                    Command = WarpCommand.STATUS,
                    Target = _endPoint,
                    Source = source,
                    PayloadType = WarpPayloadType.STATUS,
                    Payload = WarpStatus.CLOSED.ToBytes()
                };
                _readQueue.Enqueue(pipeCommand);
            }
        }

        private void HandleTerminalReadFailure()
        {
            EnqueueSyntheticClosed(WarpComponent.BRIDGE);

            // Gives the worker up to 500 ms, polled every 50 ms, to deliver the synthetic CLOSED
            // before cancelling stops the worker loop.
            var deadline = DateTime.UtcNow + ClosedDrainTimeout;
            while (DateTime.UtcNow < deadline)
            {
                bool isEmpty;
                lock (_readLock)
                {
                    isEmpty = _readQueue.Count == 0;
                }
                if (isEmpty)
                {
                    break;
                }
                Thread.Sleep(ClosedDrainPollMilliseconds);
            }

            lock (_readLock)
            {
                if (_readQueue.Count > 0)
                {
                    Serilog.Log.Warning("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Read queue still had {_readQueue.Count} item(s) after drain timeout; cancelling anyway");
                }
            }

            // A snapshot of the keys is taken so removal during the loop is allowed. Waiters
            // receive Error instead of waiting out their own timeout.
            foreach (var correlationId in _pendingAcks.Keys.ToArray())
            {
                if (_pendingAcks.TryRemove(correlationId, out var tcs))
                {
                    tcs.TrySetResult(WarpClasses.AcknowledgmentStatus.Error);
                    Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: Failed pending acknowledgment {correlationId} due to read pipe disconnect");
                }
            }

            _cancellationTokenSource.Cancel();
        }

        public void ReturnPingResponse(WarpComponent target)
        {
            SendCommand(WarpCommand.STATUS, target, WarpPayloadType.STATUS, WarpStatus.READY.ToBytes());
        }

        internal void SendCommand(WarpCommand command, WarpComponent target = WarpComponent.BRIDGE, WarpPayloadType payloadType = WarpPayloadType.NONE, byte[] payload = null)
        {
            this.SendCommand(new PipeCommand(command, _endPoint, target, payloadType, payload ?? Array.Empty<byte>()));
        }

        public async Task<AcknowledgmentStatus> SendCommandAsync(
            WarpCommand command,
            WarpComponent target = WarpComponent.BRIDGE,
            WarpPayloadType payloadType = WarpPayloadType.NONE,
            byte[] payload = null,
            TimeSpan? timeout = null)
        {
            // A fresh id per call keeps concurrent awaiters from matching each other's
            // acknowledgments.
            string correlationId = Guid.NewGuid().ToString();
            var tcs = new TaskCompletionSource<WarpClasses.AcknowledgmentStatus>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // The waiter is registered before the command is queued, so an acknowledgment that
            // arrives quickly still finds it.
            _pendingAcks[correlationId] = tcs;

            try
            {
                var cmd = new PipeCommand(command, _endPoint, target, payloadType, payload ?? Array.Empty<byte>())
                {
                    CorrelationId = correlationId
                };

                SendCommand(cmd);
                Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: SendCommandAsync {command} to {target} with correlationId {correlationId}");
                // Await until FromBytes has been called (not just until receive)
                var effectiveTimeout = timeout ?? DefaultAckTimeout;
                // Cancelling the connection cancels the delay, which lands in the
                // OperationCanceledException branch and returns Error.
                var delayTask = Task.Delay(effectiveTimeout, _cancelToken);
                if (await Task.WhenAny(tcs.Task, delayTask) == tcs.Task)
                {
                    return await tcs.Task;
                }

                Serilog.Log.Warning("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: SendCommandAsync timed out for correlationId {correlationId}");
                return WarpClasses.AcknowledgmentStatus.Error;
            }
            catch (OperationCanceledException)
            {
                Serilog.Log.Warning("[" + Environment.CurrentManagedThreadId + $"] ClientPipe: SendCommandAsync canceled for correlationId {correlationId}");
                return WarpClasses.AcknowledgmentStatus.Error;
            }
            finally
            {
                // Always unregisters the waiter, so a late acknowledgment after a timeout is
                // dropped rather than kept.
                _pendingAcks.TryRemove(correlationId, out _);
            }
        }

        /// <summary>
        /// Only one handler of each kind is kept; registering again replaces the previous one, and
        /// null disables it.
        /// </summary>
        public void RegisterRpcResponseHandler(Action<PipeCommand> handler)
            => _rpcResponseHandler = handler;

        public void RegisterRpcRequestHandler(Action<PipeCommand> handler)
            => _rpcRequestHandler = handler;
    }
}
