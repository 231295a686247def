/*
 * Serves one component from the bridge side over two single-instance server pipes, one per
 * direction, both named from the pipe guid and the endpoint. The read thread deserializes incoming
 * commands and puts them in a queue, which the bridge drains under ReadLock; the write thread
 * polls a write queue and sends each command it finds. The two threads record their connection and
 * completion in volatile flags that IsConnected and IsClosed combine. Ping requests are answered
 * on the spot instead of being queued, and a component that disconnects without a cancel leaves a
 * NULL command in the read queue. The send helpers only enqueue, so a command goes out once the
 * write thread is connected.
 */
using System.Collections;
using System.IO.Pipes;
using Serilog;

namespace Turbolift
{

    /// <summary>
    /// Manages the communication pipe between the bridge and a target
    /// </summary>
    public class ServerPipeConnection : BasePipeConnection, IServerPipeConnection
    {

        /// <summary>
        /// The system this pipe is connected to
        /// </summary>
        public WarpComponent EndPoint => _endPoint;

        /// <summary>
        /// Whether the pipe is closed
        /// </summary>
        public bool IsClosed => _readThreadDone && _writeThreadDone;

        /// <summary>
        /// Whether the pipe is connected
        /// </summary>
        public bool IsConnected => _serverReadConnected && _serverWriteConnected;

        /// <summary>
        /// The read lock, for use by the bridge
        /// </summary>
        public object ReadLock => _readLock;

        /// <summary>
        /// The read queue, for use by the bridge
        /// </summary>
        public Queue<PipeCommand> ReadQueue => _readQueue;

        /// <summary>
        /// Written by the pipe threads and read from other threads through IsConnected and
        /// IsClosed, so these flags are volatile.
        /// </summary>
        private volatile bool _serverReadConnected;
        private volatile bool _serverWriteConnected;

        /// <summary>
        /// IsClosed becomes true only after both threads have set their done flag, whether they
        /// connected, failed to connect or hit an error.
        /// </summary>
        private volatile bool _readThreadDone;
        private volatile bool _writeThreadDone;

        /// <summary>
        /// Creates a pipe to a target
        /// </summary>
        /// <param name="pipeGuid">The Pipe's unique ID</param>
        /// <param name="endPoint">The target to connect to</param>
        public ServerPipeConnection(Guid pipeGuid, WarpComponent endPoint)
        {
            
            // The cancel token must be assigned before either thread starts, because both threads
            // test it as soon as they run.
            _processGuid = pipeGuid;
            _endPoint = endPoint;
            _cancelToken = _cancellationTokenSource.Token;
            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [BridgeTo{endPoint}]: Starting");
            _readThread = new Thread(ServerReadThread);
            _readThread.Name = $"ServerTo{endPoint}_Read";
            _readThread.Start();
            _writeThread = new Thread(ServerWriteThread);
            _writeThread.Name = $"ServerTo{endPoint}_Write";
            _writeThread.Start();
        }

        /// <summary>
        /// Background thread used to read from the pipe
        /// </summary>
        private async void ServerReadThread()
        {
            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [Bridge {_endPoint.ToString()} Read]: Connecting to pipe ");
            // This name matches the client's write pipe, so bytes the component writes arrive
            // here.
            string pipeName = _processGuid + "_" + _endPoint + "2Bridge";
            try
            {
                // Each direction has its own pipe name ("<endpoint>2Bridge" in, "Bridge2<endpoint>"
                // out): a second server instance under one name is refused, so the client's In and
                // Out streams pair with these two by name.
                NamedPipeServerStream serverReadPipe = new NamedPipeServerStream(
                                pipeName,
                                PipeDirection.In, 1,
                                PipeTransmissionMode.Byte,
                                PipeOptions.Asynchronous);
                try
                {
                    Serilog.Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [Bridge {_endPoint.ToString()} Read]: Waiting for connection ");
                    // This blocks until a client connects, with no timeout or token; any exception
                    // is swallowed, and the connection state is checked right after.
                    serverReadPipe.WaitForConnection();
                }
                catch (Exception ex)
                {
                    // Ignore any errors during connection attempts
                }

                // If the pipe is not connected, or the connection was cancelled, the thread marks
                // itself done and skips reading entirely.
                if (!serverReadPipe.IsConnected || _cancelToken.IsCancellationRequested)
                {
                    Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Read]: Failed to connect");
                    _serverReadConnected = false;
                    _readThreadDone = true;
                }
                else
                {
                    _serverReadConnected = true;
                    Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Read]: Connected");

                    // The length that each Deserialize call reports is carried into the next
                    // ReadStream call.
                    int nextByteLength = 0;
                    var byteStream = new ByteStream(serverReadPipe);
                    while (!serverReadPipe.HasDisconnected() && !_cancelToken.IsCancellationRequested)
                    {
                        int receivedThisMessage = 0;

                        // The progress callback adds up the bytes of the current message and marks
                        // activity once 4096 or more have arrived, so a long transfer still counts
                        // as activity before it completes.
                        var data = await byteStream.ReadStream(_cancelToken.IsCancellationRequested ? new CancellationTokenSource(100).Token : _cancelToken, nextByteLength, bytesRead =>
                        {
                            receivedThisMessage += bytesRead;
                            // Poll often enough to keep detecting activity
                            if (receivedThisMessage >= 4096)
                            {
                                MarkActivity();
                            }
                        });

                        // Reads shorter than a whole command are dropped, with a 100 ms pause
                        // unless cancellation has been requested.
                        if (data.Length < PipeCommand.MinSize)
                        {
                            if (!_cancelToken.IsCancellationRequested)
                            {
                                Thread.Sleep(100);
                            }
                            continue;
                        }
                        else
                        {
                            var command = PipeCommand.Deserialize(data, out nextByteLength);
                            MarkActivity();
                            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Read]: Read from stream {command.Command} from {command.Source} to {command.Target}");
                            //Internal command for latency ping
                            if (command.Command == WarpCommand.PINGREQUEST)
                            {
                                // Ping requests never reach the bridge's queue; a
                                // REVIT_STATUSINQUIRY from BRIDGE to this endpoint is queued for
                                // the write thread instead.
                                SendCommand(new PipeCommand(WarpCommand.REVIT_STATUSINQUIRY, WarpComponent.BRIDGE, _endPoint));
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
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Read]: Operation canceled");
                //Do nothing becaused operation was canceled
            }
            catch (Exception ex)
            {
                Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Read]: error {ex}");
            }

            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName}]: Closed");

            // The component went away (not a Close here): the NULL marker tells the bridge's reader.
            if (_serverReadConnected && !_cancelToken.IsCancellationRequested)
                lock (_readLock) { _readQueue.Enqueue(new PipeCommand(WarpCommand.NULL, _endPoint, WarpComponent.BRIDGE)); }
            // This flag is set only after the NULL marker has been queued, so IsClosed is never
            // true before the marker is in place.
            _readThreadDone = true;
        }

        /// <summary>
        /// Background thread used to write to the pipe
        /// </summary>
        private async void ServerWriteThread()
        {
            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [Bridge {_endPoint.ToString()} Write]: Connecting to pipe ");
            // This name matches the client's read pipe, so commands sent here reach the component.
            string pipeName = _processGuid + "_Bridge2" + _endPoint;
            try
            {
                NamedPipeServerStream serverWritePipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                try
                {
                    Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [Bridge {_endPoint.ToString()} Write]: Waiting for connection ");
                    serverWritePipe.WaitForConnection();
                }
                catch { }

                // Unlike the read side, only cancellation is tested here; any other result of the
                // wait goes on to the send loop.
                if (_cancelToken.IsCancellationRequested)
                {
                    _serverWriteConnected = false;
                    _writeThreadDone = true;
                    Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Failed to connect");
                }
                else
                {
                    _serverWriteConnected = true;
                    Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Connected to client write thread");

                    var byteStream = new ByteStream(serverWritePipe);

                    // Each pass sends at most one queued command and then waits up to 100 ms,
                    // returning early if cancellation is requested.
                    while (!serverWritePipe.HasDisconnected() && !_cancelToken.IsCancellationRequested)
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
                            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Write to stream {commandToSend.Command} to {commandToSend.Target} from {commandToSend.Source}");
                            var ser = commandToSend.Serialize();
                            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Serialized");
                            // The progress callback only logs the byte counts as they are written.
                            await byteStream.WriteStream(ser, default, protoLength => Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Wrote {protoLength} bytes"));
                        }
                        _cancelToken.WaitHandle.WaitOne(100);
                    }
                    // These checks record which of the two loop conditions ended the loop, for the
                    // log.
                    if (serverWritePipe.HasDisconnected())
                    {
                        Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Disconnected");
                    }
                    if (_cancelToken.IsCancellationRequested)
                    {
                        Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Cancel requested");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: error {ex}");
            }

            Log.Debug("[" + Environment.CurrentManagedThreadId + $"] ServerPipe [{pipeName} Write]: Closed");

            // Reached after normal exit and after errors alike, so IsClosed can become true either
            // way.
            _writeThreadDone = true;
        }

        /// <summary>
        /// Sends a string to a target
        /// </summary>
        /// <param name="text">The string to send</param>
        public void SendString(WarpComponent target, string text)
        {
            // Like every send here, this only queues the command; it goes out when the write
            // thread picks it up.
            PipeCommand command = new PipeCommand(WarpCommand.RECEIVEDATA, _endPoint, target, text);
            SendCommand(command);
        }

        /// <summary>
        /// Sends a command to the bridge
        /// </summary>
        /// <param name="command">The command to send</param>
        public void SendCommand(WarpCommand command, WarpPayloadType payloadType = WarpPayloadType.NONE,
            byte[] payload = null)
        {
            // The command is built with BRIDGE as its source and this pipe's endpoint as its
            // target, the same order as the ping reply.
            PipeCommand pipeCommand = new PipeCommand(command, WarpComponent.BRIDGE,
                _endPoint, payloadType, payload ?? Array.Empty<byte>());
            SendCommand(pipeCommand);
        }

        /// <summary>
        /// Sends a response to the bridge
        /// </summary>
        /// <param name="response">The boolean to send</param>
        public void SendResponse(bool response)
        {
            // The boolean goes out as a one-byte BOOL payload, 1 for true and 0 for false.
            if (response) SendCommand(WarpCommand.RESPONSE, WarpPayloadType.BOOL, new byte[] { (byte)1 });
            else SendCommand(WarpCommand.RESPONSE, WarpPayloadType.BOOL, new byte[] { (byte)0 });
        }
    }
}
