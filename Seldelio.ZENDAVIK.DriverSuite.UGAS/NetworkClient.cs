/*
 * Maintains one TCP connection to a target and exchanges length-prefixed messages over it. Init
 * shuts down any current connection, pings the address, connects and starts Service, a background
 * task that reads a 4-byte length prefix and then that many payload bytes, passing each complete
 * message to the delegate given at construction. SendMessage frames outgoing bytes the same way.
 * Shutdown sets the flags and then closes the socket, which ends the blocking reads, while a
 * receive or send error leads to Shutdown followed by the RemoteHostDisconnected event.
 */
#region Using Directives

using Seldelio.ZENDAVIK.Support;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using static System.Diagnostics.Trace;

#endregion


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    // Constructor(s), Destructor, assignment operator.
    internal partial class NetworkClient
    {
        #region Constants

        private const int INTER_RECEIVE_WAIT_TIME_ms = 200;

        private const int XFER_BUFFER_SIZE = (16 * 1024);

        private const int READ_PREFIX_SIZE = 4;

        private const int POST_PING_WAIT_TIME_ms = 500;

        #endregion


        #region Delegates

        /// <summary>
        /// Called on the service thread with the shared message buffer and the payload length; the
        /// next message overwrites that buffer once the call returns, so a handler that keeps the
        /// data must copy it.
        /// </summary>
        internal delegate void HandleReceivedDataDelegate(byte[] msg, int len);

        #endregion


        #region Events

        /// <summary>
        /// Raised after a failed send or receive has already called Shutdown; it runs on whichever
        /// thread hit the error.
        /// </summary>
        internal event RemoteHostDisconnectedDelegate RemoteHostDisconnected;
        internal delegate void RemoteHostDisconnectedDelegate();

        #endregion


        #region Fields

        private HandleReceivedDataDelegate HandleReceivedData;

        private IPAddress ipAddress;
        private int port;
        private Socket tcp;
        private bool connected;
        /// <summary>
        /// Set by Shutdown before the socket is closed, so the service loop's catch can tell its
        /// own teardown from a lost peer; cleared only by a successful connect in Init.
        /// </summary>
        private bool shutdownRequested;
        private CancellationTokenSource shutdownCancellationSource;
        private ReceiveState receiveState;

        #endregion



        // Constructor 1.
        internal NetworkClient (HandleReceivedDataDelegate handleRxData)
        {
            connected = false;
            shutdownRequested = false;

            HandleReceivedData = handleRxData;
        }   // end, constructor 1
    }   // end, outer class


    // Private methods.
    internal partial class NetworkClient
    {
        #region Private Methods

        /// <summary>
        /// Starts the receive loop as a task; it relies on Init having set tcp,
        /// shutdownCancellationSource and receiveState first.
        /// </summary>
        private void Service()
        {
            // The token only keeps the task from starting if it is already cancelled; a running
            // loop stops through shutdownRequested and the closed socket, not the token.
            Task.Factory.StartNew(() =>
            {
                // Registers this thread with ThreadTracker; the MarkStopped call after the
                // try/catch pairs with it on both normal and error exit.
                var threadId = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "Network client service thread"
                });

                var modeRxPfixBuf = new byte[4]; // one int32 data element
                int rem = 4;
                int total = 0;
                int length = 0;

                var xferRxBuf = new byte[XFER_BUFFER_SIZE];
                var msgRxBuf = new byte[XFER_BUFFER_SIZE];

                int msgRxBufIndex = 0;

                try
                {
                    while (!shutdownRequested)
                    {
                        switch (receiveState)
                        {
                            case ReceiveState.Reset:
                                receiveState = ReceiveState.Prefix;
                                rem = 4;
                                total = 0;
                                length = 0;
                                break;

                            case ReceiveState.Prefix:
                                // Asks only for the missing prefix bytes so no payload byte is
                                // taken early. Example: 1 byte then 3 bytes arriving copies the
                                // first to offset 0 with rem becoming 3, then the next 3 to offset
                                // 1, completing the prefix.
                                int x = tcp.Receive(xferRxBuf, rem, SocketFlags.None);
                                if (x == rem)
                                {
                                    Array.Copy(xferRxBuf, 0, modeRxPfixBuf, 4 - rem, x);
                                    length = ByteStuffing.LittleArrayToPrimitive(modeRxPfixBuf, typeof(int));
                                    rem = 4;

                                    // Zero, a negative value or more than 16384 (the buffer size)
                                    // is rejected; the loop passes through Reset and reads the
                                    // next 4 bytes as a fresh prefix.
                                    if (length > 0 && length <= XFER_BUFFER_SIZE)
                                    {
                                        receiveState = ReceiveState.Data;
                                        msgRxBufIndex = 0;
                                        total = length;
                                    }
                                    else
                                    {
                                        receiveState = ReceiveState.Reset;
                                    }
                                }
                                else if (x > 0 && x < rem)
                                {
                                    Array.Copy(xferRxBuf, 0, modeRxPfixBuf, 4 - rem, x);
                                    rem -= x;
                                }
                                else
                                {
                                    // Receive returns 0 when the peer closes.
                                    throw new SocketException((int)SocketError.ConnectionReset);
                                }
                                break;

                            case ReceiveState.Data:
                                // Asks for exactly the remaining payload so the read never runs
                                // into the next prefix. Example: a 100-byte message arriving as 60
                                // then 40 leaves total at 40 and msgRxBufIndex at 60, then the
                                // second read brings msgRxBufIndex to 100.
                                int i = tcp.Receive(xferRxBuf, total, SocketFlags.None);
                                if (i == total)
                                {
                                    Array.Copy(xferRxBuf, 0, msgRxBuf, msgRxBufIndex, i);
                                    msgRxBufIndex += i;
                                    HandleReceivedData(msgRxBuf, msgRxBufIndex);
                                    receiveState = ReceiveState.Prefix;
                                }
                                else if (i > 0 && i < total)
                                {
                                    Array.Copy(xferRxBuf, 0, msgRxBuf, msgRxBufIndex, i);
                                    msgRxBufIndex += i;
                                    total -= i;
                                }
                                else
                                {
                                    // Receive returns 0 when the peer closes.
                                    throw new SocketException((int)SocketError.ConnectionReset);
                                }
                                break;
                        }
                    }
                }
                catch
                {
                    // A socket error or a peer that closes raises RemoteHostDisconnected; the error
                    // Shutdown itself causes by closing the socket does not.
                    if (!shutdownRequested)
                    {
                        Shutdown();
                        NotifyRemoteHostDisconnect();
                    }
                }

                ThreadTracker.MarkStopped(threadId);
            }, shutdownCancellationSource.Token);
        }   // end, Method

        /// <summary>
        /// Can run from any thread, more than once and before Init; the null-conditional calls and
        /// the catch absorb a missing or already closed socket.
        /// </summary>
        internal void Shutdown()
        {
            // The flags come first so that the Receive failure this causes on the service thread
            // finds shutdownRequested true and raises no event.
            connected = false;
            shutdownRequested = true;

            try
            {
                shutdownCancellationSource?.Cancel();
                tcp?.Shutdown(SocketShutdown.Both);
                tcp?.Close();
            }
            catch
            {
                // Doesn't matter.
            }
        }   // end, Method

        private void NotifyRemoteHostDisconnect ()
        {
            RemoteHostDisconnected?.Invoke();
        }   // end, Method

        #endregion
    }   // end, outer class


    // Special methods.
    internal partial class NetworkClient
    {
        #region Special Methods

        /// <summary>
        /// Returns true once connected and the service task is started, false if the ping, the
        /// connect or any other step throws. Calling it while connected first shuts the old
        /// connection down without raising RemoteHostDisconnected.
        /// </summary>
        internal bool Init (IPAddress ip, int port)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            long lastElapsedMs = stopwatch.ElapsedMilliseconds;

            if (connected)
            {
                Shutdown();

                WriteLine("tcpip: Shutdown. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                lastElapsedMs = stopwatch.ElapsedMilliseconds;
            }

            if (!connected)
            {
                ipAddress = ip;
                this.port = port;

                shutdownCancellationSource = new CancellationTokenSource();
                receiveState = ReceiveState.Prefix;

                try
                {
                    WriteLine("tcpip: Try/Catch. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                    lastElapsedMs = stopwatch.ElapsedMilliseconds;

                    Ping ping = new Ping();
                    ping.Send(ipAddress);

                    WriteLine("tcpip: Ping. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                    lastElapsedMs = stopwatch.ElapsedMilliseconds;

                    System.Threading.Thread.Sleep(POST_PING_WAIT_TIME_ms);

                    WriteLine("tcpip: Ping wait. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                    lastElapsedMs = stopwatch.ElapsedMilliseconds;

                    tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    tcp.Connect(new IPEndPoint(ipAddress, this.port));
                    connected = true;
                    // Must be cleared before Service starts, since the loop exits at once while it
                    // is true.
                    shutdownRequested = false;

                    WriteLine("tcpip: Connect. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                    lastElapsedMs = stopwatch.ElapsedMilliseconds;

                    Service();

                    WriteLine("tcpip: Service. " + (stopwatch.ElapsedMilliseconds - lastElapsedMs));
                    lastElapsedMs = stopwatch.ElapsedMilliseconds;

                    return true;
                }
                catch
                {
                    // connected stays false, so SendMessage returns false until a later Init
                    // succeeds.
                    this.connected = false;
                    return false;
                }
            }
            else
            {
                return false;
            }
        }   // end, Method

        /// <summary>
        /// Prepends the payload length as a 4-byte prefix, changing the caller's list in place: a
        /// 10-byte payload becomes 14 bytes, and success requires Send to report all 14. Returns
        /// false when not connected, on a short send, or after an error, which also shuts down and
        /// raises RemoteHostDisconnected.
        /// </summary>
        internal bool SendMessage (List<byte> msg)
        {
            if (connected)
            {
                msg.InsertRange(0, ByteStuffing.PrimitiveToLittleArray<int>(msg.Count));

                try
                {
                    if (tcp.Send(msg.ToArray()) == msg.Count)
                    {
                        return true;
                    }
                }
                catch
                {
                    Shutdown();
                    NotifyRemoteHostDisconnect();
                }
            }

            return false;
        }   // end, Method

        #endregion
    }   // end, outer class


    // Nested type(s).
    internal partial class NetworkClient
    {
        #region Nested Type(s)

        /// <summary>
        /// Prefix collects the 4-byte length, Data collects the payload, Reset restarts prefix
        /// collection after a rejected length.
        /// </summary>
        private enum ReceiveState
        {
            Prefix,
            Data,
            Reset
        }   // end, enum

        #endregion
    }   // end, outer class
}   // end, namespace
