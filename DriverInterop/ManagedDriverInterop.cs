/*
 * Exposes an RP1210-style API (connect, disconnect, read, send, command, version and error text)
 * to callers of this class and forwards each call over a WCF duplex named-pipe channel to a driver
 * service. Frames the driver pushes back arrive through the three Receive callbacks, which place
 * them in per-client queues and set events that blocking reads wait on. The connected and aborted
 * flags are shared by every API call and by a background keep-alive thread that pings the driver
 * about every ten seconds. RP1210ClientConnect must come first for a client: it rebuilds an
 * aborted channel, starts the keep-alive thread and registers the returned client id in both the
 * client lookup and the client manager, which reads, sends and commands depend on. Send, command
 * and connect report positive error codes, reads report negative ones, and RP1210GetErrorMsg turns
 * either kind into text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using static Seldelio.ZENDAVIK.J1708.Types.J1708Types;
using Seldelio.ZENDAVIK.J1939.Types;        

namespace DriverInterop
{
    /// <summary>
    /// One instance serves every client, each keyed by the short identifier the driver returns on
    /// connect. The instance is also the channel's callback object, so the driver calls the Receive
    /// methods below on it.
    /// </summary>
    public class ManagedDriverInterop : IXAPIServiceContractLegacyCallback, IDisposable
    {

        #region - Member Variables -

        /// <summary>
        /// Sleep per loop pass. Together with the trigger count below, the driver is pinged about
        /// every 100 × 100 ms = 10 s, plus the time the ping itself takes.
        /// </summary>
        private int KEEP_ALIVE_LOOP_TIME_ms = 100;
        /// <summary>
        /// The counter starts at 1 and is incremented on each pass. It pings on the pass where it
        /// equals this value, then resets to 1, so pings fall on passes 100, 200 and so on.
        /// </summary>
        private int KEEP_ALIVE_TRIGGER_COUNT = 100;

        /// <summary>
        /// True once a driver ping has succeeded. While it is true, TestConnection returns 0
        /// without contacting the driver. Only a failed ping in TestConnection and
        /// ResetAbortedConnection set it back to false.
        /// </summary>
        private bool interopConnected;
        /// <summary>
        /// Created with this instance as the callback target. After an abort it is replaced,
        /// because a faulted WCF channel cannot carry further calls.
        /// </summary>
        private IXAPIServiceContractLegacy xapiChannel;
        /// <summary>
        /// Holds each client's protocol, echo flag and J1708 mode. Connect and SendCommand write
        /// it; reads and sends consult it to choose the byte layout.
        /// </summary>
        private ClientInfoLookup clientLookup;
        /// <summary>
        /// Holds each client's receive queues and their wait events. The Receive callbacks fill the
        /// queues and RP1210ReadMessage drains them.
        /// </summary>
        private ClientManager clientManager;

        private Stopwatch globalTimer;

        /// <summary>
        /// Set by every exception path. While it is set, TestConnection returns 142 and no driver
        /// call is made, until RP1210ClientConnect calls ResetAbortedConnection.
        /// </summary>
        private bool connectionAborted;
        /// <summary>
        /// Kept after construction so ResetAbortedConnection can build a replacement channel with
        /// the same settings.
        /// </summary>
        private NetNamedPipeBinding binding;
        /// <summary>
        /// Kept with the binding for the same purpose: a rebuilt channel must reach the same
        /// address.
        /// </summary>
        private EndpointAddress endpoint;

        /// <summary>
        /// Maps each code this class can return to its text for RP1210GetErrorMsg. A positive code
        /// and its negative form are separate keys with separate entries.
        /// </summary>
        private Dictionary<short, string> errorCodeLookup;

        /// <summary>
        /// Null until the first RP1210ClientConnect. A new thread replaces it whenever the previous
        /// one has ended.
        /// </summary>
        private Thread keepAliveThread;
        /// <summary>
        /// Loop condition for the keep-alive thread. Shutdown, Dispose, RP1210ClientConnect and the
        /// loop itself all write it from different threads.
        /// </summary>
        private bool runKeepAlive;

        #endregion

        #region - Private Methods -

        /// <summary>
        /// Marks the connection to the XAPI driver as aborted and notifies the user.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private short ProcessRuntimeException(Exception ex)
        {
            // The flag is set before the dialog appears. Other threads calling TestConnection
            // while the dialog is open therefore already get 142 and make no driver call.
            connectionAborted = true;

            // MessageBox.Show is modal, so the calling thread blocks until the user closes it.
            // That thread is either an API caller or the keep-alive thread. The exception's
            // details are not shown.
            MessageBox.Show("The connection to the Seldelio Vehicle System Gateway driver was abruptly aborted."
                , "Driver connection aborted"
                , MessageBoxButtons.OK
                , MessageBoxIcon.Hand);

            // 142 means the driver is not connected. RP1210ReadMessage negates it to -142, and
            // both forms have entries in the error table.
            return 142;
        }//end func
        
        /// <summary>
        /// Ensures that the connection to the driver is still alive.
        /// </summary>
        private void KeepAlive()
        {
            //  Variables
            //----------------------------------------------------------------------
            int keepAliveTriggerCount = 1;



            //  Multi-thread run loop
            //----------------------------------------------------------------------
            while(runKeepAlive)
            {
                // Trace: the count starts at 1 and passes 1 through 99 raise it to 100. Pass 100
                // pings and resets it to 1, so the next ping comes on pass 200.
                if (keepAliveTriggerCount == KEEP_ALIVE_TRIGGER_COUNT)
                {
                    // Until a successful TestConnection has set this flag, the loop does not ping.
                    // The counter still resets, so the first ping after connecting can come up to
                    // about ten seconds later.
                    if (interopConnected)
                    {
                        try
                        {
                            // Across the named pipe, a broken or closed connection shows up as an
                            // exception, not as a false result.
                            xapiChannel.TestConnection();
                        }
                        catch (Exception e)
                        {
                            // This marks the connection aborted and shows the dialog on this
                            // background thread. The break then ends the thread, and the next
                            // RP1210ClientConnect finds it no longer alive and starts a new one.
                            ProcessRuntimeException(e);
                            runKeepAlive = false;
                            connectionAborted = true;
                            break;
                        }
                    }
                    
                    // The reset happens whether or not a ping was made, so the 100-pass cycle
                    // keeps running before connect.
                    keepAliveTriggerCount = 1;
                }
                else
                    keepAliveTriggerCount++;


                // The short sleep bounds how long a cleared runKeepAlive takes to stop the loop:
                // at most about 100 ms, unless a ping or dialog is in progress.
                Thread.Sleep(KEEP_ALIVE_LOOP_TIME_ms);
            }
            
        }//end func


        /// <summary>
        /// Emulates a reconnection after an abort: the aborted channel cannot be used again, so a
        /// new one is made, and TestConnection pings the driver on it.
        /// </summary>
        private void ResetAbortedConnection()
        {
            // Does nothing unless an abort was recorded. A healthy channel and its connected state
            // are kept as they are.
            if (connectionAborted)
            {
                xapiChannel = DuplexChannelFactory<IXAPIServiceContractLegacy>.CreateChannel(this, binding, endpoint);
                // Clearing the flag makes the following TestConnection ping the new channel rather
                // than trust the old result.
                interopConnected = false;
                // Cleared last. From here on, TestConnection takes the ping path again.
                connectionAborted = false;
            }
        }//end func

        #endregion
        
        #region - Constructors -

        /// <summary>
        /// The constructor makes no driver contact. The channel only talks to the driver on the
        /// first TestConnection, usually reached through RP1210ClientConnect.
        /// </summary>
        public ManagedDriverInterop()
        {
            //  Start timer and clock
            globalTimer = new Stopwatch();
            globalTimer.Restart();

            //  Create client lookup
            clientLookup = new ClientInfoLookup();

            //  Initialize boolean data
            interopConnected = false;
            // No abort has happened yet, so TestConnection will try a real ping.
            connectionAborted = false;
            // True so that the first keep-alive thread, once started, runs its loop.
            runKeepAlive = true;
            // Null marks that no keep-alive thread exists yet. RP1210ClientConnect tests this.
            keepAliveThread = null;

            //  Binding instantiation for pipe connection
            binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            // Buffered mode sends each message whole instead of streaming it.
            binding.TransferMode = TransferMode.Buffered;

            //  Endpoint instantiation
            endpoint = new EndpointAddress(XAPIAddress.RP1210);

            //  Channel instantiation for callbacks
            xapiChannel = DuplexChannelFactory<IXAPIServiceContractLegacy>.CreateChannel(this, binding, endpoint);

            //  Create client manager
            clientManager = new ClientManager();

            //  Create a lookup table for error code messages
            Dictionary<short, string> tempLookup = new Dictionary<short, string>();
            // The field points at the same dictionary that tempLookup fills below, so the entries
            // added afterwards are visible through it.
            errorCodeLookup = tempLookup;

            // Dictionary.Add throws on a duplicate key, so each code can be listed only once.
            // These positive codes come from connect, disconnect, send and command.
            tempLookup.Add(142,     "The PVSG is not connected/responding. Check the connections and try again.");
            tempLookup.Add(128,     "The API DLL was not initialized.");
            tempLookup.Add(136,     "The specified protocol is invalid/unsupported.");
            tempLookup.Add(208,     "Invalid port parameter.");
            tempLookup.Add(134,     "The specified device ID is invalid.");
            tempLookup.Add(143,     "The command is not supported by the API DLL.");


            // The negative codes are the ones RP1210ReadMessage returns: the negated
            // TestConnection results, -129, -140, -141 and -601.
            tempLookup.Add(-142,    "The PVSG is not connected/responding. Check the connections and try again..");
            tempLookup.Add(-128,    "Indicates that the API DLL was not initialized.");
            tempLookup.Add(-141,    "The message being sought to be received is too long for the user's buffer.");
            tempLookup.Add(-140,    "The API DLL's receive message queue is corrupt.");
            tempLookup.Add(-129,    "The client identifier is invalid/unrecognized.");
            tempLookup.Add(-601,    "NULL pointer supplied where a valid pointer is required.");
            // 144 is what RP1210SendCommand returns when a command's parameter buffer is null or
            // too short.
            tempLookup.Add(144,     "A command parameter is not supported.");
            tempLookup.Add(129,     "The client identifier seeking message transmission is invalid/unrecognized.");
            // 601 is returned by RP1210SendMessage and RP1210GetErrorMsg when the caller's buffer
            // pointer is null.
            tempLookup.Add(601,     "NULL pointer supplied where a valid pointer is required.");
            tempLookup.Add(153,     "The API was forced to concede the address on the J1939 network.");
            tempLookup.Add(157,     "J1939 client never protected an address.");
            tempLookup.Add(141,     "The messsage being sought to be transmitted is too long.");
            // 133 is what RP1210SendMessage returns when a message is shorter than its protocol's
            // header.
            tempLookup.Add(133,     "The buffer does not contain the min amount of data for transmission protocol.");
            tempLookup.Add(227,     "The API was not able to release the requested address.");
            

        }//end constructor

        #endregion
        
        #region - Cleanup -
        
        private void StopKeepAlive()
        {
            runKeepAlive = false;
        }//end func


        #endregion

        #region - Public Methods -

        /// <summary>
        /// Gracefully shutsdown the keep alive thread allowing the driver to exit peacefully.
        /// </summary>
        public void Shutdown()
        {
            // Only clears the flag and does not wait for the thread. The loop exits after its
            // current sleep, and a later RP1210ClientConnect starts a new thread.
            runKeepAlive = false;
        }//end func



        /// <summary>
        /// Returns 0 when connected, 128 when the driver answers false or cannot be reached, and
        /// 142 after an abort, until RP1210ClientConnect reconnects. Once interopConnected is true the driver is not pinged again here;
        /// the keep-alive loop takes over that check.
        /// </summary>
        public short TestConnection()
        {
            //  Variables
            //----------------------------------------------------------------------
            short nReturn = 0;


            // Trace: while aborted, the result is 142. When not aborted and already connected, it
            // is 0 with no ping. Otherwise the driver is pinged.
            if (!connectionAborted)
            {
                if (!interopConnected)
                {
                    try
                    {
                        // A ping returning true maps to 0 and false maps to 128. A false result
                        // leaves the instance unconnected, so the next call pings again.
                        nReturn = (short)(xapiChannel.TestConnection() ? 0 : 128);

                        // Only a successful ping sets the connected flag. From then on this method
                        // stops pinging and relies on the keep-alive thread to notice a failure.
                        if (nReturn == 0)
                            interopConnected = true;
                        else
                            interopConnected = false;


                    }
                    catch (Exception)
                    {
                        // After a ping throws, this call returns 128 but later calls return 142.
                        // Example: with the driver stopped, the first connect gets 128 and the
                        // next gets 142 until a connect rebuilds the channel.
                        connectionAborted = true;

                        MessageBox.Show("The Seldelio Vehicle System Gateway driver is not running. Please start the driver, or reinstall it from the original installation package.\n\nSeldelio Zenmemex Corporation."
                                , "Driver Not Running"
                                , MessageBoxButtons.OK
                                , MessageBoxIcon.Hand);

                        // Same code as a false ping, so the caller cannot tell from this value
                        // whether the driver answered false or could not be reached.
                        nReturn = 128;
                    }
                }
            }//end if
            else
                nReturn = 142;

            // The result is 0, 128 or 142. Callers that use negative codes negate it.
            return nReturn;

        }//end func


        #endregion

        #region - IXAPIServiceContractLegacyCallback Methods -

        /// <summary>
        /// Runs on the channel's callback thread. Frames for an identifier with no registered
        /// client, such as one already disconnected, are dropped.
        /// </summary>
        public virtual void ReceiveCANMessage(CANFrame cf
                                            , short identifier)
        {
            //  Variables
            //----------------------------------------------------------------------
            ClientManager.ClientObject obj = this.clientManager.GetClient(identifier);



            //  Code
            //----------------------------------------------------------------------
            if (obj != null)
            {
                // The frame is queued before the event is set, so a reader woken by the event
                // finds it in the queue.
                obj.CANMessageQueue.Enqueue(cf);
                obj.CANReceiveQueueEvent.Set();
            }

        }//end func

        
        /// <summary>
        /// J1939 counterpart of ReceiveCANMessage. It drops frames for unknown identifiers in the
        /// same way.
        /// </summary>
        public virtual void ReceiveJ1939Message(J1939Message msg
                                            , short identifier)
        {
            //  Variables
            //----------------------------------------------------------------------
            ClientManager.ClientObject obj = this.clientManager.GetClient(identifier);



            //  Code
            //----------------------------------------------------------------------
            if (obj != null)
            {
                // Enqueue before Set, so that the reader woken in RP1210ReadMessage can dequeue
                // this message.
                obj.J1939MessageQueue.Enqueue(msg);
                obj.J1939ReceiveQueueEvent.Set();
            }

        }//end func


        /// <summary>
        /// J1708 counterpart of the other two callbacks, with the same drop rule for unknown
        /// identifiers.
        /// </summary>
        public virtual void ReceiveJ1708Message(J1708Message msg
                                            , short identifier)
        {
            //  Variables
            //----------------------------------------------------------------------
            ClientManager.ClientObject obj = this.clientManager.GetClient(identifier);



            //  Code
            //----------------------------------------------------------------------
            if (obj != null)
            {
                // Same order as the other callbacks: the message is queued, then the waiting
                // reader is released.
                obj.J1708MessageQueue.Enqueue(msg);
                obj.J1708ReceiveQueueEvent.Set();
            }
        }//end func



        #endregion
        
        #region - RP1210 API Methods -

        /// <summary>
        /// Returns a client id from 0 to 127 on success, or an error code. The protocol text has
        /// the form NAME or NAME:key=value,...; only the channel key is accepted.
        /// </summary>
        public unsafe short RP1210ClientConnect(short nDeviceID
                                                , sbyte* fpchProtocol
                                                , int lTxBufferSize
                                                , int lRcvBufferSize
                                                , short nIsAppPacketizingIncomingMsgs)
        {
            //  Variables
            //----------------------------------------------------------------------
            ResetAbortedConnection();
            // Runs after the reset, so after an abort this pings the freshly built channel instead
            // of returning 142.
            short nReturn = TestConnection();
            RP1210Parameters.ConnectionProtocol protocol;


            //  Code
            //----------------------------------------------------------------------
            if ((this.keepAliveThread == null) || !this.keepAliveThread.IsAlive)
            {
                // The keep-alive thread is started on the first connect attempt, even if that
                // attempt fails, and again after an abort ended it.
                this.runKeepAlive = true;
                // The thread is started even if TestConnection failed above. Its loop does no
                // pinging until a later TestConnection succeeds.
                ThreadStart callBack = this.KeepAlive;
                keepAliveThread = new Thread(callBack);                
                // The thread is not marked as background, so while its loop runs it keeps the
                // process alive.
                keepAliveThread.Start();
            }
                    
            
            try
            {
                // A non-zero TestConnection result skips all parsing and is returned unchanged.
                if (nReturn == 0)
                {
                    //  Check illegal parameters and values
                    if (nIsAppPacketizingIncomingMsgs == 0)
                    {
                        //  Check the provided protocol for supported protocols
                        //----------------------------------------------------------
                        string strProtocol = new string(fpchProtocol);
                        // Example: "J1939:Channel=2" splits into "J1939" and "Channel=2", which
                        // gives protocol J1939 and initial channel 2.
                        char[] attributeDelimiters = { ':' };
                        string[] strArray = strProtocol.Split(attributeDelimiters);
                        // Default channel, used when the protocol text has no channel key.
                        int initialChannel = 1;


                        //  Process the protocol parameter
                        //----------------------------------------------------------
                        if (strArray.Length >= 1)
                        {
                            // The part before the first colon names the protocol. An empty string
                            // gives the empty name, which falls to code 136.
                            string strProtocolName = strArray[0];

                            // The comparison is exact and case-sensitive, so "j1939" is rejected
                            // with 136.
                            if (strProtocolName == "J1939")
                                protocol = RP1210Parameters.ConnectionProtocol.J1939;
                            else if (strProtocolName == "CAN")
                                protocol = RP1210Parameters.ConnectionProtocol.CAN;
                            else if (strProtocolName == "J1708")
                                protocol = RP1210Parameters.ConnectionProtocol.J1708;
                            else
                            {
                                // Protocol is assigned in every branch, so it is definitely set
                                // when it is used later.
                                protocol = RP1210Parameters.ConnectionProtocol.None;
                                nReturn = 136;
                            }


                            //  Evaluate the extended protocol string as needed
                            //--------------------------------------------------
                            if ((nReturn == 0) && (strArray.Length > 1))
                            {
                                // Only the text between the first and second colons is read. In
                                // "CAN:Channel=1:x", the ":x" is ignored.
                                string strParams = strArray[1];
                                char[] attParameterDelimiters = { ',' };
                                string[] strParamArray = strParams.Split(attParameterDelimiters);

                                // The loop keeps going after an error. nReturn stays 208, but a
                                // later valid channel pair still updates initialChannel.
                                for (int i = 0; i < strParamArray.Length; i++)
                                {
                                    //  Evaluate Attributes within the string
                                    //----------------------------------------------
                                    string strAttKvp = strParamArray[i];
                                    char[] attKvpDelimiters = { '=' };
                                    // Pairs that do not split into exactly two parts, such as
                                    // "Channel" or "Channel=1=2", are skipped without setting an
                                    // error.
                                    string[] attKvpArray = strAttKvp.Split(attKvpDelimiters);
                                    

                                    //  Validate attributes and their associated values
                                    //----------------------------------------------
                                    if (attKvpArray.Length == 2)
                                    {
                                        // The key is compared case-insensitively, so "CHANNEL=3"
                                        // is accepted, while any other key such as "Baud=500"
                                        // gives 208.
                                        if (attKvpArray[0].ToLower() == "channel")
                                        {
                                            //  Get new intial channel selection
                                            try
                                            {
                                                // Convert.ToInt32 throws on non-numeric text.
                                                // "Channel=" or "Channel=x" therefore gives 208. No
                                                // range check is made, so "Channel=-5" is accepted.
                                                initialChannel = Convert.ToInt32(attKvpArray[1]);
                                            }
                                            catch (Exception)
                                            {
                                                nReturn = 208;
                                            }//end catch
                                        }
                                        else
                                            nReturn = 208;
                                    }//end if

                                }//end for                                

                            }//end if

                            
                            //  Parameters Validated. Setup the connection & channel entries
                            //--------------------------------------------------
                            if (nReturn == 0)
                            {
                                // Only device id 1 is accepted. Any other value returns 134
                                // without contacting the driver.
                                if (nDeviceID == 1)
                                {
                                    XAPIConnectionInfo connectionInfo = new XAPIConnectionInfo();
                                    // The process name and id are sent with the request so the
                                    // driver side can tell which process the client belongs to.
                                    connectionInfo.CallingAssemblyName = Process.GetCurrentProcess().ProcessName;
                                    connectionInfo.CallingAssemblyProcessId = Process.GetCurrentProcess().Id;
                                    
                                    connectionInfo.Legacy.Protocol = protocol;
                                    // Only the protocol name is sent as the raw string. The
                                    // channel value travels separately in IntialChannel.
                                    connectionInfo.Legacy.RawProtocolString = strProtocolName;
                                    connectionInfo.Legacy.IntialChannel = initialChannel;
                                
                                    //  Attempt to establish a new connection and client instance
                                    nReturn = this.xapiChannel.RP1210ClientConnect(protocol,
                                                                                   lRcvBufferSize,
                                                                                   RP1210Parameters.ReceiveMode.Event,
                                                                                   connectionInfo);

                                    // Driver results from 0 to 127 are client ids and get
                                    // registered. For example, 3 registers client 3. Values of 128
                                    // or more, and negative values, are returned as error codes
                                    // with nothing registered.
                                    if ((nReturn >= 0) && (nReturn < 128))
                                    {
                                        // Both registrations are needed. RP1210ReadMessage
                                        // requires the client in the manager and in the lookup,
                                        // and sends and commands take the protocol from the
                                        // lookup.
                                        clientLookup.ModifyMemberProtocol(nReturn, protocol);
                                        this.clientManager.AddClient(nReturn, protocol);
                                    }
                                }//end if
                                else        //  Pass for all device id's other than vector
                                    nReturn = 134;
                            }//end if
                        }//end if
                        else            
                            nReturn = 136;
                    }//end if
                    else
                        nReturn = 143;
                }//end if

                //  Exception handling
                //----------------------------------------------------------
            }
            catch (Exception e)
            {
                // Any exception, from the driver call or from parsing, marks the connection
                // aborted and returns 142.
                nReturn = ProcessRuntimeException(e);
            }//end catch
            
            // The result is a client id, a TestConnection code or a validation or driver error
            // code.
            return nReturn;

        }//end func
        
        
        /// <summary>
        /// Returns the driver's result, or the TestConnection code when not connected. Local client
        /// state is cleared in either case.
        /// </summary>
        public short RP1210ClientDisconnect(short nClientID)
        {
            //  Variables
            //----------------------------------------------------------------------
            ClientManager.ClientObject obj;
            // When this is non-zero, the driver is not asked to disconnect, but the local cleanup
            // below still runs.
            short nReturn = TestConnection();
            
            //  Code
            //----------------------------------------------------------------------
            try
            {                
                if (nReturn == 0)
                {
                    // The driver's result replaces the 0 from TestConnection and is what the
                    // caller receives.
                    nReturn = this.xapiChannel.RP1210ClientDisconnect(nClientID);
                }

                // Removing the client from the lookup makes any later read for this id fail its
                // IsClientKnown check and return -129.
                clientLookup.RemoveClient(nClientID);
                //  Clear any associated queue wait blocks
                //----------------------------------------
                obj = this.clientManager.GetClient(nClientID);

                // Wakes any reader blocked on this client. Its WaitOne returns, and the Dequeue on
                // the empty queue then gives null, so the read returns 0.
                if (obj != null)
                {
                    // All three events are set whatever the client's protocol, because any one of
                    // them may have a reader waiting on it.
                    obj.CANReceiveQueueEvent.Set();
                    obj.J1939ReceiveQueueEvent.Set();
                    obj.J1708ReceiveQueueEvent.Set();
                }//end if                

                // The client is removed only after its events are set. A reader still holding the
                // object is released first, and later callbacks for this id are dropped.
                this.clientManager.RemoveClient(nClientID);
                

            }
            catch (Exception e)
            {
                // An exception here returns 142 and marks the connection aborted. Any cleanup step
                // not yet reached is skipped.
                nReturn = ProcessRuntimeException(e);
            }//end catch

            return nReturn;

        }//end func
        
        
        /// <summary>
        /// On success returns the number of bytes written. It returns 0 when nothing was read, and
        /// a negative code on error. The layout is a 4-byte timestamp, an echo byte if enabled,
        /// then the protocol's fields and data.
        /// </summary>
        public unsafe short RP1210ReadMessage(short nClientID
                                                , sbyte* fpchAPIMessage
                                                , short nBufferSize
                                                , short nBlockOnRead)
        {
            //  Variables
            //----------------------------------------------------------------------
            short nReturn = (short)(-TestConnection());
            // Running write offset into the caller's buffer. Its final value is the byte count
            // returned.
            int index;


            //  Code
            //----------------------------------------------------------------------
            try
            {
                // TestConnection's 128 or 142 arrive here as -128 or -142 and skip the read.
                if (nReturn == 0)
                {
                    // A null buffer returns -601 before any queue is touched, so no frame is
                    // consumed.
                    if (fpchAPIMessage != null)
                    {
                        ClientManager.ClientObject obj = this.clientManager.GetClient(nClientID);
                        
                        // The client must be both in the manager and in the lookup. A disconnected
                        // or never-connected id gives -129.
                        if ((obj != null) && (clientLookup.IsClientKnown(nClientID)))
                        {
                            switch (clientLookup.GetProtocol(nClientID))
                            {
                                // A client registered with no protocol cannot read and gets -129.
                                case RP1210Parameters.ConnectionProtocol.None:
                                    {
                                        nReturn = -129;

                                        break;
                                    }//end if

                                case RP1210Parameters.ConnectionProtocol.J1939:
                                    {
                                        //  Force NO-BLOCK if no messages are avaliable
                                        if ((obj.J1939MessageQueue.Count == 0) && (nBlockOnRead == 0))
                                        {
                                            // With an empty queue and non-blocking mode, the call
                                            // returns at once without waiting on the event.
                                            nReturn = 0;
                                        }
                                        else
                                        {
                                            // WaitOne has no timeout. It returns when a callback
                                            // queues a J1939 message or when
                                            // RP1210ClientDisconnect sets the event.
                                            obj.J1939ReceiveQueueEvent.WaitOne();

                                            // The message is removed from the queue here. If the
                                            // buffer check below fails, it is not put back.
                                            J1939Message msg = obj.J1939MessageQueue.Dequeue();

                                            if (msg != null)
                                            {
                                                // The echo flag set by the ConfigureEcho command
                                                // decides whether an extra byte follows the
                                                // timestamp.
                                                bool bEchoedEnabled = clientLookup.IsEchoEnabled(nClientID);
                                                // Example: 8 data bytes with echo off need 8 + 10 =
                                                // 18 bytes; with echo on they need 19. The 10 covers
                                                // 4 timestamp, 3 PGN, priority, source and
                                                // destination bytes.
                                                long nMinimumRP1210MessageLength = (long)(bEchoedEnabled ? 1 : 0) 
                                                                            + (long)msg.DataLength 
                                                                            + 10;


                                                // nBufferSize is the caller's stated size. When it
                                                // is too small the call returns -141, and the
                                                // message has already been taken from the queue.
                                                if (nBufferSize >= nMinimumRP1210MessageLength)
                                                {
                                                    //  Fill the buffer in reverse & increment the index
                                                    index = 0;

                                                    //  Timestamp
                                                    *fpchAPIMessage = (sbyte)(msg.Timestamp >> 24);
                                                    // The timestamp is written most significant byte
                                                    // first. A timestamp of 0x01020304 becomes the bytes
                                                    // 01 02 03 04.
                                                    index = 1;

                                                    *(fpchAPIMessage + 1) = (sbyte)(msg.Timestamp >> 16);
                                                    index = 2;

                                                    *(fpchAPIMessage + 2) = (sbyte)(msg.Timestamp >> 8);
                                                    index = 3;

                                                    *(fpchAPIMessage + 3) = (sbyte)(msg.Timestamp);
                                                    index = 4;



                                                    //  Conditional on echo enabled state
                                                    if (bEchoedEnabled)
                                                    {
                                                        *(fpchAPIMessage + index) = (sbyte)msg.Echo;
                                                        // The echo byte shifts every later field by one.
                                                        // That is why index is used from here on instead of
                                                        // fixed offsets.
                                                        index++;
                                                    }//end if



                                                    //  PGN LSB
                                                    *(fpchAPIMessage + index) = (sbyte)msg.PGN;
                                                    // The PGN is written least significant byte first,
                                                    // the reverse of the timestamp. PGN 0xFECA becomes
                                                    // CA FE 00, the order RP1210SendMessage reads back.
                                                    index++;

                                                    //  PGN
                                                    *(fpchAPIMessage + index) = (sbyte)(msg.PGN >> 8);
                                                    index++;

                                                    //  PGN MSB
                                                    *(fpchAPIMessage + index) = (sbyte)(msg.PGN >> 16);
                                                    index++;


                                                    //  Priority
                                                    *(fpchAPIMessage + index) = (sbyte)msg.Priority;
                                                    // Priority, source and destination take one byte
                                                    // each and follow the PGN.
                                                    index++;


                                                    //  Source Address
                                                    *(fpchAPIMessage + index) = (sbyte)msg.SourceAddress;
                                                    index++;


                                                    //  Destination Address
                                                    *(fpchAPIMessage + index) = (sbyte)msg.DestinationAddress;
                                                    index++;

                                                    //  Data
                                                    for (uint i = 0; i < msg.DataLength; i++)
                                                    {
                                                        *(fpchAPIMessage + i + index) = (sbyte)msg.Data[(int)i];
                                                    }
                                                    // The data loop writes at index + i without moving
                                                    // index, so index is advanced by the data length
                                                    // afterwards.
                                                    index = index + (int)msg.DataLength;


                                                    // Example: 8 data bytes with echo off gives index
                                                    // 18, which matches the minimum length checked
                                                    // above.
                                                    nReturn = (short)index;

                                                }//end if
                                                else
                                                    nReturn = -141;

                                            }//end if

                                            // The event stays set while frames remain, so the next
                                            // read does not block. It is reset only when the queue
                                            // is empty, and set again if a frame arrived meanwhile.
                                            if (obj.J1939MessageQueue.Count == 0)
                                                obj.J1939ReceiveQueueEvent.Reset();
                                            if (obj.J1939MessageQueue.Count > 0)
                                                obj.J1939ReceiveQueueEvent.Set();

                                        }//end if

                                        break;
                                    }//end case

                                // CAN reads follow the same queue and event pattern as J1939, with
                                // an identifier layout that depends on the frame type.
                                case RP1210Parameters.ConnectionProtocol.CAN:
                                    {
                                        //  Force NO-BLOCK if no messages are avaliable
                                        if ((obj.CANMessageQueue.Count == 0) && (nBlockOnRead == 0))
                                        {
                                            // An empty queue in non-blocking mode returns 0
                                            // without touching the event.
                                            nReturn = 0;
                                        }
                                        else
                                        {
                                            // This blocks until a CAN frame is queued or the
                                            // client is disconnected.
                                            obj.CANReceiveQueueEvent.WaitOne();

                                            // The frame leaves the queue here, even if the buffer
                                            // turns out too small.
                                            CANFrame cf = obj.CANMessageQueue.Dequeue();

                                            if (cf != null)
                                            {
                                                // The per-client echo flag, as in the J1939 case,
                                                // adds one byte after the timestamp.
                                                bool bEchoedEnabled = clientLookup.IsEchoEnabled(nClientID);

                                                //  If echoed enabled add to length
                                                long nMinimumRP1210MessageLength = (long)(bEchoedEnabled ? 1 : 0)
                                                                                        + ((long)cf.DLC
                                                                                            + (cf.FrameType == CANFrameType.Extended ? 4 : 2))
                                                                                        + 5;


                                                // Example: an extended frame with DLC 8 and echo on
                                                // needs 1 + 8 + 4 + 5 = 18 bytes. A standard frame
                                                // with DLC 2 and echo off needs 2 + 2 + 5 = 9.
                                                if (nBufferSize >= nMinimumRP1210MessageLength)
                                                {
                                                    //  Fill the buffer in reverse & increment the index
                                                    index = 0;


                                                    //  Timestamp
                                                    *fpchAPIMessage = (sbyte)(cf.Timestamp >> 24);
                                                    index = 1;

                                                    *(fpchAPIMessage + 1) = (sbyte)(cf.Timestamp >> 16);
                                                    index = 2;

                                                    *(fpchAPIMessage + 2) = (sbyte)(cf.Timestamp >> 8);
                                                    index = 3;

                                                    *(fpchAPIMessage + 3) = (sbyte)(cf.Timestamp);
                                                    // Fixed offsets are used here because nothing
                                                    // variable comes before the fourth byte.
                                                    index = 4;


                                                    //  Conditional on echo enabled state
                                                    if (bEchoedEnabled)
                                                    {
                                                        *(fpchAPIMessage + 4) = (sbyte)(cf.Echo);
                                                        // The echo byte sits at offset 4 since index is 4
                                                        // here. Afterwards index becomes 5.
                                                        index = 5;
                                                    }//end if


                                                    //  Extended Frame
                                                    if (cf.FrameType == CANFrameType.Extended)
                                                    {
                                                        //  ExtendedFrame
                                                        *(fpchAPIMessage + index) = (sbyte)1;
                                                        // The flag byte is 1 for extended and 0 for
                                                        // standard, the same convention RP1210SendMessage
                                                        // reads in its first byte.
                                                        index = index + 1;

                                                        //  ID MSB
                                                        UInt32 frameId = cf.ExtendedIdentifier();

                                                        *(fpchAPIMessage + index) = (sbyte)(frameId >> 24);
                                                        // The extended identifier is written in 4 bytes,
                                                        // most significant first. For example, 0x18FECA00
                                                        // becomes 18 FE CA 00.
                                                        index = index + 1;

                                                        //  ID
                                                        *(fpchAPIMessage + index) = (sbyte)(frameId >> 16);
                                                        index = index + 1;

                                                        //  ID
                                                        *(fpchAPIMessage + index) = (sbyte)(frameId >> 8);
                                                        index = index + 1;

                                                        //  ID LSB
                                                        *(fpchAPIMessage + index) = (sbyte)(frameId);
                                                        index = index + 1;
                                                    }//end if
                                                    else    //  Standard CAN
                                                    {
                                                        *(fpchAPIMessage + index) = (sbyte)0;
                                                        // A 0 flag marks a standard frame, followed by a
                                                        // 2-byte identifier.
                                                        index = index + 1;

                                                        //  Standard ID
                                                        UInt16 frameId = (UInt16)cf.StandardIdentifier();

                                                        *(fpchAPIMessage + index) = (sbyte)(frameId >> 8);
                                                        // The standard identifier is written high byte
                                                        // first. For example, 0x123 becomes 01 23.
                                                        index = index + 1;

                                                        *(fpchAPIMessage + index) = (sbyte)(frameId);
                                                        index = index + 1;
                                                    }//end else


                                                    //  Data
                                                    byte[] data = cf.Data;
                                                    for (int i = 0; i < cf.DLC; i++)
                                                    {
                                                        *(fpchAPIMessage + i + index) = (sbyte)data[i];
                                                    }
                                                    // DLC bytes of data were written, so index advances
                                                    // by DLC to give the total length.
                                                    index = index + cf.DLC;


                                                    // The returned count equals the minimum length
                                                    // checked above for this frame.
                                                    nReturn = (short)index;

                                                }//end if
                                                else
                                                    nReturn = -141;

                                            }//end if

                                            // Same reset-then-recheck pattern as the J1939 case.
                                            // It keeps the event set while frames remain or have
                                            // just arrived.
                                            if (obj.CANMessageQueue.Count == 0)
                                                obj.CANReceiveQueueEvent.Reset();
                                            if (obj.CANMessageQueue.Count > 0)
                                                obj.CANReceiveQueueEvent.Set();

                                        }//end if

                                        break;
                                    }//end case

                                // J1708 reads add a checksum rule that depends on the client's
                                // J1708 mode.
                                case RP1210Parameters.ConnectionProtocol.J1708:
                                    {
                                        //  Force NO-BLOCK if no messages are avaliable
                                        if ((obj.J1708MessageQueue.Count == 0) && (nBlockOnRead == 0))
                                        {
                                            // Each empty non-blocking J1708 read takes at least 1
                                            // ms, unlike the CAN and J1939 cases.
                                            Thread.Sleep(1);
                                            nReturn = 0;
                                        }
                                        else
                                        {
                                            // This blocks until a J1708 message is queued or the
                                            // client is disconnected.
                                            obj.J1708ReceiveQueueEvent.WaitOne();

                                            // The message is consumed here whatever the later
                                            // checks decide.
                                            J1708Message msg = obj.J1708MessageQueue.Dequeue();

                                             if (msg != null)
                                            {
                                                // A message without a data list returns -140 and is
                                                // not written.
                                                if (msg.Data != null)
                                                {
                                                    // Set by the ConfigureEcho command, this decides
                                                    // whether byte 4 holds the echo marker.
                                                    bool bShortEchoedState = clientLookup.IsEchoEnabled(nClientID);
                                                    
                                                    // In Raw mode this code appends msg.Checksum to
                                                    // the output itself. In any other mode frames
                                                    // failing TestChecksum are consumed and reported as
                                                    // 0 bytes read.
                                                    bool bRP1210DriverCalculatingChecksum 
                                                        = (clientLookup.J1708MessageMode(nClientID) == RP1210Parameters.J1708Mode.Raw);

                                                    //  If the driver is not adding the checksum, skip messages with an invalid checksum
                                                    if (!bRP1210DriverCalculatingChecksum && !msg.TestChecksum())
                                                    {
                                                        // The message was already dequeued, so a frame with
                                                        // a bad checksum is dropped and the read reports 0
                                                        // bytes.
                                                        nReturn = 0;
                                                    }//end if
                                                    else
                                                    {
                                                        //  Else process the read
                                                        long nMinimumRP1210MessageLength = (long)(bShortEchoedState ? 1 : 0)
                                                                                            //  Account for added checksum if driver is calculating
                                                                                            + ((long)msg.Length
                                                                                                + (bRP1210DriverCalculatingChecksum ? 1 : 0))
                                                                                            + 5;


                                                        // Example: Raw mode, echo on and a 3-byte message
                                                        // need 1 + 3 + 1 + 5 = 10 bytes. The 5 covers the
                                                        // timestamp and the message identifier.
                                                        if (nBufferSize >= nMinimumRP1210MessageLength)
                                                        {
                                                            //  Fill the buffer in reverse & increment the index
                                                            index = 0;

                                                            //  Timestamp
                                                            *fpchAPIMessage = (sbyte)(msg.Timestamp >> 24);
                                                            // The 4-byte timestamp is written most significant
                                                            // first, as in the other protocols.
                                                            index = 1;

                                                            *(fpchAPIMessage + 1) = (sbyte)(msg.Timestamp >> 16);
                                                            index = 2;

                                                            *(fpchAPIMessage + 2) = (sbyte)(msg.Timestamp >> 8);
                                                            index = 3;

                                                            *(fpchAPIMessage + 3) = (sbyte)(msg.Timestamp);
                                                            index = 4;



                                                            //  Conditional on echo enabled state
                                                            if (bShortEchoedState)
                                                            {
                                                                //  Reports spoofed (1) or actual (0) if the receive was generated by driver
                                                                *(fpchAPIMessage + 4) = msg.IsRP1210Echoed ? (sbyte)1 : (sbyte)0;
                                                                // The marker is 1 for a message the driver echoed
                                                                // and 0 for one received from the bus.
                                                                index = 5;
                                                            }//end if



                                                            //  Message Identifier
                                                            *(fpchAPIMessage + index) = (sbyte)msg.MessageIdentifier;
                                                            // The message identifier comes right after the
                                                            // timestamp and echo byte. No priority byte is
                                                            // written on read, although RP1210SendMessage
                                                            // expects one first.
                                                            index = index + 1;


                                                            //  Data Block
                                                            List<byte> data = msg.Data;
                                                            for (int i = 0; i < msg.Length; i++)
                                                            {
                                                                *(fpchAPIMessage + i + index) = (sbyte)data[i];
                                                            }
                                                            // The data loop runs over msg.Length bytes of
                                                            // msg.Data, and index then advances past them.
                                                            index = msg.Length + index;


                                                            //  If short mode and driver is to calculate checksum
                                                            if (bRP1210DriverCalculatingChecksum)
                                                            {
                                                                *(fpchAPIMessage + index) = (sbyte)msg.Checksum;
                                                                // The checksum byte is added only in Raw mode and
                                                                // counts toward the returned length.
                                                                index = index + 1;
                                                            }//end if                                                    

                                                            // The byte count matches the minimum length computed
                                                            // above.
                                                            nReturn = (short)index;

                                                        }//end if
                                                        else
                                                            nReturn = -141;
                                                    }//end else

                                                }//end if
                                                else
                                                    nReturn = -140;

                                            }//end if                                            

                                            // The same reset-then-set pattern keeps the event
                                            // consistent with the queue count for the next read.
                                            if (obj.J1708MessageQueue.Count == 0)
                                                obj.J1708ReceiveQueueEvent.Reset();
                                            if (obj.J1708MessageQueue.Count > 0)
                                                obj.J1708ReceiveQueueEvent.Set();
                                            
                                        }//end if

                                        break;
                                    }//end case
                            }//end switch                    

                        }//end if
                        else
                            nReturn = -129;
                        
                    }//end if
                    else
                        nReturn = -601;                    
                }//end if

            }
            catch (Exception e)
            {
                // The exception code 142 is negated to -142 to fit this method's negative error
                // convention.
                nReturn = (short)(-ProcessRuntimeException(e));
            }//end catch

            // The result is a positive byte count, 0 for nothing read, or a negative error code.
            return nReturn;

        }//end func
        
        
        /// <summary>
        /// Sends one message, laid out as RP1210ReadMessage lays out a received one without its
        /// timestamp and echo bytes. J1939: PGN (3 bytes, LSB first), how to send (bit 7 BAM, bits
        /// 0-2 priority), source and destination address, data. CAN: extended flag byte, identifier
        /// (4 or 2 bytes, MSB first), data. J1708: priority, MID, data, and in Raw mode the
        /// checksum as the last byte. Returns 0 or an error code.
        /// </summary>
        public unsafe short RP1210SendMessage(short nClientID
                                                , sbyte* fpchClientMessage
                                                , short nMessageSize
                                                , short nNotifyStatusOnTx
                                                , short nBlockOnSend)
        {
            //  Variables
            //----------------------------------------------------------------------
            short nReturn = TestConnection();
            // The buffer is read as unsigned bytes, so shifts such as msg[1] << 8 do not
            // sign-extend values of 0x80 and above.
            byte* msg = (byte*)fpchClientMessage;


            //  Code
            //----------------------------------------------------------------------
            try
            {
                // If TestConnection failed, nothing is sent and its 128 or 142 is returned.
                if (nReturn == 0)
                {
                    // A null buffer returns 601 without reaching the driver.
                    if (msg != null)
                    {
                        // The protocol comes from the lookup filled on connect. A client without
                        // one of the three protocols falls to the default case, 129.
                        switch (clientLookup.GetProtocol(nClientID))
                        {
                            case RP1210Parameters.ConnectionProtocol.J1939:
                                {
                                    // Six header bytes are required: 3 PGN, priority byte, source
                                    // and destination. A message of exactly 6 bytes sends no data.
                                    if (nMessageSize >= 6)
                                    {
                                        //  PGN first: a PDU2 PGN resets the destination
                                        J1939Message j1939 = new J1939Message();
                                        // Example: bytes CA FE 00 give PGN 0xFECA, since the
                                        // lowest byte comes first.
                                        j1939.PGN = (uint)(msg[0] | (msg[1] << 8) | (msg[2] << 16));
                                        // Only bits 0 to 2 are used for priority, so 0x86 gives
                                        // priority 6 and BAM. Bits 3 to 6 are ignored.
                                        j1939.Priority = (byte)(msg[3] & 0x07);
                                        // When bit 7 of byte 3 is clear, the long-message mode is
                                        // TPCM.
                                        j1939.LongMessageSendMode = ((msg[3] & 0x80) != 0) ? J1939Message.HowToSend.BAM : J1939Message.HowToSend.TPCM;
                                        j1939.SourceAddress = msg[4];
                                        j1939.DestinationAddress = msg[5];
                                        // Bytes 6 up to nMessageSize - 1 become the data. A
                                        // 14-byte message carries 8 data bytes.
                                        for (int i = 6; i < nMessageSize; i++)
                                            j1939.Data.Add(msg[i]);

                                        // The driver's result is returned unchanged as this
                                        // method's code.
                                        nReturn = this.xapiChannel.RP1210SendJ1939Message(nClientID, j1939);
                                    }
                                    else
                                        nReturn = 133;

                                    break;
                                }//end case

                            case RP1210Parameters.ConnectionProtocol.CAN:
                                {
                                    // Only a first byte of exactly 1 selects extended. Any other
                                    // value is treated as standard with a 2-byte identifier.
                                    int idLength = (msg[0] == 1) ? 4 : 2;

                                    // At least the flag byte and the identifier are needed: 5
                                    // bytes for extended, 3 for standard.
                                    if (nMessageSize >= 1 + idLength)
                                    {
                                        CANFrame cf = new CANFrame();
                                        cf.FrameType = (msg[0] == 1) ? CANFrameType.Extended : CANFrameType.Standard;
                                        // The identifier is built most significant byte first.
                                        // Bytes 18 FE CA 00 give 0x18FECA00.
                                        for (int i = 1; i <= idLength; i++)
                                            cf.Identifier = (cf.Identifier << 8) | msg[i];
                                        // The data length is whatever follows the identifier. An
                                        // extended frame of 13 bytes gives DLC 8.
                                        cf.DLC = (byte)(nMessageSize - 1 - idLength);
                                        // The copy stops at the smaller of DLC and
                                        // CANFrame.CAN_FRAME_DATA_MAX_SIZE, while DLC itself keeps
                                        // the full count.
                                        for (int i = 0; (i < cf.DLC) && (i < CANFrame.CAN_FRAME_DATA_MAX_SIZE); i++)
                                            cf.Data[i] = msg[1 + idLength + i];

                                        // The driver's result is returned as this method's code.
                                        nReturn = this.xapiChannel.RP1210SendCANMessage(nClientID, cf);
                                    }
                                    else
                                        nReturn = 133;

                                    break;
                                }//end case

                            case RP1210Parameters.ConnectionProtocol.J1708:
                                {
                                    //  In Raw mode the application gives the checksum, else it is calculated here
                                    bool bRaw = (clientLookup.J1708MessageMode(nClientID) == RP1210Parameters.J1708Mode.Raw);
                                    // In Raw mode the last byte is the checksum, so data stops one
                                    // byte earlier. Example: 5 raw bytes give priority, MID, 2
                                    // data bytes and a checksum.
                                    int dataEnd = nMessageSize - (bRaw ? 1 : 0);

                                    // Priority and MID are required, so fewer than 2 bytes before
                                    // any checksum give 133.
                                    if (dataEnd >= 2)
                                    {
                                        J1708Message j1708 = new J1708Message();
                                        // Byte 0 is the priority and byte 1 the MID. This layout
                                        // differs from the read layout, which has no priority
                                        // byte.
                                        j1708.Priority = msg[0];
                                        j1708.MessageIdentifier = msg[1];
                                        for (int i = 2; i < dataEnd; i++)
                                            j1708.Data.Add(msg[i]);
                                        // The checksum is computed only after priority, MID and
                                        // data are set, so it covers the finished message. In Raw
                                        // mode the caller's byte is used as is.
                                        j1708.Checksum = bRaw ? msg[dataEnd] : j1708.CalculateChecksum();

                                        // The driver's result is returned unchanged.
                                        nReturn = this.xapiChannel.RP1210SendJ1708Message(nClientID, j1708);
                                    }
                                    else
                                        nReturn = 133;

                                    break;
                                }//end case

                            default:
                                // 129 reports a client id with no usable protocol in the lookup.
                                nReturn = 129;
                                break;
                        }//end switch
                    }//end if
                    else
                        nReturn = 601;
                }//end if
            }
            catch (Exception e)
            {
                // An exception marks the connection aborted and returns 142.
                nReturn = ProcessRuntimeException(e);
            }//end catch

            return nReturn;

        }//end func


        /// <summary>
        /// Runs one of RP1210Parameters.Commands, given by its integer value, with its parameters
        /// in fpchClientCommand: filter states take none; J1939 filtering takes the filter flags
        /// (0x01 PGN, 0x02 priority, 0x04 source, 0x08 destination), PGN (3 bytes, LSB first),
        /// priority, source and destination; CAN filtering the extended flag byte, then mask and
        /// header (4 bytes each, MSB first); J1708 filtering one MID per byte; the J1708 mode,
        /// echo, message receive and filter type commands one byte; protecting an address takes
        /// the address and the 8-byte NAME, releasing it the address. Returns 0 or an error code.
        /// </summary>
        public unsafe short RP1210SendCommand(short nCommandNumber
                                                , short nClientID
                                                , sbyte* fpchClientCommand
                                                , short nMessageSize)
        {
            //  Variables
            //----------------------------------------------------------------------
            short nReturn = TestConnection();
            // The parameter bytes are read unsigned so the shifts in the filter cases do not
            // sign-extend.
            byte* cmd = (byte*)fpchClientCommand;


            //  Code
            //----------------------------------------------------------------------
            try
            {
                // A failed TestConnection returns 128 or 142 without running any command.
                if (nReturn == 0)
                {
                    // Any short can be cast. A value that matches none of the cases returns 143.
                    switch ((RP1210Parameters.Commands)nCommandNumber)
                    {
                        case RP1210Parameters.Commands.SetAllFiltersToPass:
                            // This needs no parameters, so cmd and nMessageSize are not read.
                            nReturn = this.xapiChannel.RP1210SetAllFiltersToPass(nClientID);
                            break;

                        case RP1210Parameters.Commands.SetAllFiltersToDiscard:
                            nReturn = this.xapiChannel.RP1210SetAllFiltersToDiscard(nClientID);
                            break;

                        case RP1210Parameters.Commands.SetJ1939Filtering:
                            // Seven bytes are required. A null buffer or a shorter one returns 144
                            // without calling the driver.
                            if ((cmd != null) && (nMessageSize >= 7))
                            {
                                RP1210Parameters.J1939Filter filter = new RP1210Parameters.J1939Filter();
                                // Each flag bit switches on one field. Flags 0x05, for example,
                                // filter on PGN and source address only.
                                filter.FilterPGN = (cmd[0] & 0x01) != 0;
                                filter.FilterPriority = (cmd[0] & 0x02) != 0;
                                filter.FilterSourceAddress = (cmd[0] & 0x04) != 0;
                                filter.FilterDestinationAddress = (cmd[0] & 0x08) != 0;
                                // The PGN is read least significant byte first, as in
                                // RP1210SendMessage.
                                filter.PGN = (uint)(cmd[1] | (cmd[2] << 8) | (cmd[3] << 16));
                                filter.Priority = cmd[4];
                                filter.SourceAddress = cmd[5];
                                filter.DestinationAddress = cmd[6];

                                nReturn = this.xapiChannel.RP1210AddJ1939Filter(nClientID, filter);
                            }
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.SetCANFiltering:
                            if ((cmd != null) && (nMessageSize >= 9))
                            {
                                // Mask bytes 1 to 4 and header bytes 5 to 8 are read most
                                // significant first. Bytes 1F FF FF FF give mask 0x1FFFFFFF.
                                uint mask = (uint)((cmd[1] << 24) | (cmd[2] << 16) | (cmd[3] << 8) | cmd[4]);
                                uint header = (uint)((cmd[5] << 24) | (cmd[6] << 16) | (cmd[7] << 8) | cmd[8]);

                                // As in sending, only a first byte of 1 means extended. Anything
                                // else is standard.
                                nReturn = this.xapiChannel.RP1210AddCANFilter(nClientID, (cmd[0] == 1) ? CANFrameType.Extended : CANFrameType.Standard, mask, header);
                            }
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.SetJ1708Filtering:
                            // Each byte is one MID. A null buffer or zero length gives 144.
                            nReturn = (short)(((cmd != null) && (nMessageSize >= 1)) ? 0 : 144);
                            // The loop stops at the first non-zero driver result. If 3 MIDs are
                            // given and the second fails, the third is not added and the second's
                            // code is returned.
                            for (int i = 0; (nReturn == 0) && (i < nMessageSize); i++)
                                nReturn = this.xapiChannel.RP1210AddJ1708Filter(nClientID, cmd[i]);
                            break;

                        // The mode is stored locally only and nReturn stays 0. RP1210SendMessage
                        // and RP1210ReadMessage read it to decide how the checksum byte is
                        // handled.
                        case RP1210Parameters.Commands.SetJ1798Mode:
                            if ((cmd != null) && (nMessageSize >= 1))
                                clientLookup.SetJ1708MessageMode(nClientID, (RP1210Parameters.J1708Mode)cmd[0]);
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.ConfigureEcho:
                            if ((cmd != null) && (nMessageSize >= 1))
                            {
                                // The local flag is stored before the driver is told. It decides
                                // the read layout even if the driver call returns an error.
                                clientLookup.SetIsEchoEnabled(nClientID, cmd[0] != 0);
                                // The driver gets the same on or off value, taken as any non-zero
                                // first byte.
                                nReturn = this.xapiChannel.RP1210SetEchoState(nClientID, cmd[0] != 0);
                            }
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.SetMessageReceive:
                            // A non-zero first byte turns receiving on and zero turns it off.
                            if ((cmd != null) && (nMessageSize >= 1))
                                nReturn = this.xapiChannel.RP1210SetMessageReceive(nClientID, cmd[0] != 0);
                            else
                                nReturn = 144;
                            break;

                        // The J1708 and CAN filter type commands share one driver call and do not
                        // tell the driver which protocol is meant.
                        case RP1210Parameters.Commands.SetJ1708FilterType:
                        case RP1210Parameters.Commands.SetCANFilterType:
                            if ((cmd != null) && (nMessageSize >= 1))
                                nReturn = this.xapiChannel.RP1210SetFilterType(nClientID, (RP1210Parameters.ProtocolFilterType)cmd[0]);
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.ProtectJ1939Address:
                            // Nine bytes are required: the address, then the 8-byte NAME.
                            if ((cmd != null) && (nMessageSize >= 9))
                            {
                                // Bytes 1 to 8 form the NAME in the order the caller gave them.
                                List<byte> name = new List<byte>();
                                for (int i = 1; i < 9; i++)
                                    name.Add(cmd[i]);

                                // cmd[0] is the address to protect.
                                nReturn = this.xapiChannel.RP1210ProtectJ1939Address(nClientID, cmd[0], new J1939Name(name));
                            }
                            else
                                nReturn = 144;
                            break;

                        case RP1210Parameters.Commands.ReleaseJ1939Address:
                            // Only the address byte is needed.
                            if ((cmd != null) && (nMessageSize >= 1))
                                nReturn = this.xapiChannel.RP1210ReleaseJ1939Address(nClientID, cmd[0]);
                            else
                                nReturn = 144;
                            break;

                        default:
                            // 143 reports a command number this class does not handle.
                            nReturn = 143;
                            break;
                    }//end switch
                }//end if
            }
            catch (Exception e)
            {
                // As in the other methods, an exception marks the connection aborted and returns
                // 142.
                nReturn = ProcessRuntimeException(e);
            }//end catch

            return nReturn;

        }//end func
        
        
        /// <summary>
        /// Writes one fixed byte into each of four caller buffers. No driver contact is made and no
        /// status is returned.
        /// </summary>
        public unsafe void RP1210ReadVersion(sbyte* fpchDLLMajorVersion
                                            , sbyte* fpchDLLMinorVersion
                                            , sbyte* fpchAPIMajorVersion
                                            , sbyte* fpchAPIMinorVersion)
        {

            try
            {
                // If any pointer is null, nothing is written. The method returns nothing, so the
                // caller gets no sign of this.
                if ((fpchDLLMajorVersion != null) && (fpchDLLMinorVersion != null)
                    && (fpchAPIMajorVersion != null) && (fpchAPIMinorVersion != null))
                {
                    *fpchDLLMajorVersion = (sbyte)48;
                    *fpchDLLMinorVersion = (sbyte)51;
                    *fpchAPIMajorVersion = (sbyte)52;
                    *fpchAPIMinorVersion = (sbyte)48;
                }//end if
            }
            catch (Exception e)
            {
                // The returned code is ignored, but the connection is still marked aborted and the
                // dialog shown.
                ProcessRuntimeException(e);
            }//end catch

        }//end func
        
        
        /// <summary>
        /// Copies the text for an error code into the caller's buffer as a zero-terminated ASCII
        /// string of at most 80 bytes. Returns 0, 601 for a null buffer, or 142 on an exception.
        /// </summary>
        public unsafe short RP1210GetErrorMsg(short ErrorCode
                                            , sbyte* fpchDescription
                                            , short nClientID)
        {
            //  Variables
            //----------------------------------------------------------------------
            short nReturn = 0;
            string strDescriptionString;
            // The cap on bytes written, terminator included.
            int minSize = 80;


            //  Code
            //----------------------------------------------------------------------
            try
            {
                //  Check inputs
                if (fpchDescription != null)
                {
                    //  Assume error message will be successfully found
                    //--------------------------------------------------

                    strDescriptionString = null;


                    //  Check lookup table
                    if (errorCodeLookup.ContainsKey(ErrorCode))
                    {
                        // Positive and negative codes are separate keys, so 142 and -142 each find
                        // their own entry.
                        strDescriptionString = errorCodeLookup[ErrorCode];
                    }
                    else   //  Otherwise send generic error code (Should never happen)
                    {
                        // Example: an unlisted code 999 produces "An unknown error occured
                        // (E814999)".
                        strDescriptionString = "An unknown error occured (E814" + ErrorCode + ")";
                    }


                    //  Copy bytes into error buffer
                    //--------------------------------------------------

                    byte[] data = Encoding.ASCII.GetBytes(strDescriptionString);
                    // ASCII encoding gives one byte per character, so the length is the string
                    // length capped at 80.
                    int length = Math.Min(minSize, Math.Min(strDescriptionString.Length, data.Length));
                    int i;


                    //  Copy & count bytes
                    for (i = 0; i < length; i++)
                    {
                        *(fpchDescription + i) = (sbyte)data[i];
                    }//end for

                    // Example: a 90-character text copies 80 bytes and overwrites byte 79 with the
                    // terminator, leaving 79 characters. A 40-character text gets its terminator
                    // at byte 40.
                    if (i == minSize)
                        *(fpchDescription + (int)length - 1) = (sbyte)0;
                    else
                        *(fpchDescription + i) = (sbyte)0;

                }//end if
                else
                    nReturn = 601;

            }
            catch (Exception e)
            {
                // An exception returns 142 and marks the connection aborted.
                nReturn = ProcessRuntimeException(e);
            }//end catch

            // The result is 0 even when the code was unknown and the generic text was written.
            return nReturn;

        }//end func

        #endregion


        /// <summary>
        /// With disposing false nothing happens, since no unmanaged resource is held here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the keep-alive loop after its current sleep. The channel itself is not
                // closed here.
                this.runKeepAlive = false;
            }
        }//end func


        #region - IDisposable Methods -
        
        /// <summary>
        /// Public IDisposable entry. It runs the disposing path, then skips finalization.
        /// </summary>
        public void Dispose()
        {
            // Passing true runs the cleanup above, which stops the keep-alive loop.
            this.Dispose(true);
            // This tells the runtime not to finalize the instance, because cleanup has already
            // run.
            GC.SuppressFinalize(this);
        }//end func

        #endregion
    }//end class
}//end namespace
