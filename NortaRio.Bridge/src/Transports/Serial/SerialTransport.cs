using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using NortaRio.Bridge.Exceptions;

namespace NortaRio.Bridge.Transports.Serial
{
    /// <summary>
    /// The serial transport. Failures opening the port get rewritten into
    /// messages that say what probably went wrong.
    /// </summary>
    public sealed class SerialTransport : IBridgeTransport, IAsyncDisposable
    {
        const int BaudRate = 500_000;
        const int ReadBufferSize = 4096;

        // How long the port gets to settle after opening before whatever
        // arrived meanwhile is thrown away
        static readonly TimeSpan OpenSettleTime = TimeSpan.FromMilliseconds(150);

        readonly SerialPort _port;
        int _closed;

        // Two concurrent WriteAsync/Flush chains on the raw serial stream
        // would interleave their bytes, so writes go one at a time.
        readonly SemaphoreSlim _writeLock = new(1, 1);

        SerialTransport(SerialPort port, BridgeEndpoint endpoint)
        {
            _port = port;
            Endpoint = endpoint;

            // Reads happen on a background thread that sits in Read().
            var reader = new Thread(ReadLoop) { IsBackground = true, Name = "Abyss Bridge read (" + endpoint.Id + ")" };
            reader.Start();
        }

        public BridgeEndpoint Endpoint { get; }

        /// <summary>
        /// _closed is set once and never cleared, so once false this stays false even if the port
        /// object still reports open.
        /// </summary>
        public bool IsConnected => _closed == 0 && _port.IsOpen;

        public event Action<ReadOnlyMemory<byte>> BytesReceived;
        public event Action<string> Disconnected;

        public static Task<IBridgeTransport> OpenAsync(BridgeEndpoint endpoint, CancellationToken cancellationToken)
        {
            // SerialPort.Open is a blocking call, so it runs on the thread pool.
            return Task.Run(() => (IBridgeTransport)Open(endpoint), cancellationToken);
        }

        private static SerialTransport Open(BridgeEndpoint endpoint)
        {
            // DTR and RTS stay low so opening the port doesn't toggle those control lines on the
            // device.
            var port = new SerialPort(endpoint.Id, BaudRate)
            {
                DtrEnable = false,
                RtsEnable = false,
                Handshake = Handshake.None,

                // Enough for a full packet at worst. Anything that can't get that
                // out in two seconds has already disconnected, firmware-side.
                WriteTimeout = 2000
            };

            try
            {
                port.Open();
                // Blocks the opening thread; OpenAsync runs this on the thread pool so callers
                // don't stall.
                Thread.Sleep((int)OpenSettleTime.TotalMilliseconds);
                port.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                // Disposed before rethrowing, otherwise a half-opened port would stay held and the
                // next attempt would fail as already in use.
                port.Dispose();
                throw Describe(ex, endpoint);
            }

            return new SerialTransport(port, endpoint);
        }

        /// <summary>
        /// The raw .NET error describes the OS, not the situation. The
        /// underlying error isn't worth throwing away though, so it rides
        /// along as the inner exception.
        /// </summary>
        private static BridgeTransportException Describe(Exception error, BridgeEndpoint endpoint) => error switch
        {
            UnauthorizedAccessException when OperatingSystem.IsLinux() =>
                new BridgeTransportException(
                    "Couldn't open " + endpoint.Id + ". Either something else has it open, or this user isn't " +
                    "in the 'dialout' group.", error),

            UnauthorizedAccessException =>
                new BridgeTransportException(
                    "Couldn't open " + endpoint.Id + ", something else probably has it open.", error),

            System.IO.FileNotFoundException or ArgumentException =>
                new BridgeTransportException(endpoint.Id + " isn't there any more.", error),

            _ => new BridgeTransportException("Couldn't open " + endpoint.Id + ": " + error.Message, error)
        };

        public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        {
            // Only a quick early check; a close racing past it surfaces as a write failure in the
            // catch below.
            if (_closed != 0) throw new BridgeNotConnectedException();

            // Cancellation while waiting throws before the try, so Release is never called for a
            // lock that wasn't taken.
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Both calls must stay inside the lock, or another caller's bytes could land
                // between this write and its flush.
                await _port.BaseStream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
                await _port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Timeout or I/O error mid-write - the port is no longer in a
                // known state, so this connection is over whether or not anyone's
                // told the read loop that yet.
                Fail(ex.Message);

                throw new BridgeTransportException("Writing to " + Endpoint.Id + " failed: " + ex.Message, ex);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private void ReadLoop()
        {
            var buffer = new byte[ReadBufferSize];

            try
            {
                while (_closed == 0)
                {
                    var count = _port.BaseStream.Read(buffer, 0, buffer.Length);
                    // Zero bytes means end of stream, which is treated as the port having gone
                    // away.
                    if (count <= 0) break;

                    // The buffer is reused by the next Read, so handlers must copy anything they
                    // keep past the call.
                    BytesReceived?.Invoke(buffer.AsMemory(0, count));
                }
            }
            catch (Exception ex)
            {
                // Close() yanking the stream out from under this read throws too -
                // Fail() knows not to say anything about a disconnect that was
                // asked for.
                Fail(ex.Message);
                return;
            }

            Fail("The serial port closed");
        }

        private void Fail(string reason)
        {
            // Exchange makes Disconnected fire at most once, whichever of the read loop, a failed
            // write or disposal gets here first.
            if (Interlocked.Exchange(ref _closed, 1) == 0) Disconnected?.Invoke(reason);
        }

        public ValueTask DisposeAsync()
        {
            // Setting the flag before closing means the read loop's resulting exception doesn't
            // raise Disconnected for a close that was asked for.
            Interlocked.Exchange(ref _closed, 1);

            try { _port.Close(); } catch { /* Already away */ }
            _port.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
