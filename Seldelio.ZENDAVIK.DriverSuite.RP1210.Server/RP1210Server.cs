/*
 * Serves several RP1210 clients, each bound to J1939, raw CAN or J1708, over one hardware link
 * whose send, subscribe and status functions arrive as constructor delegates. Incoming CAN frames
 * enter through AcceptCANMessage, go to CAN clients on the same bus and, when J1939 is enabled, to
 * an internal J1939 stack, whose assembled messages come back through J1939MessageHandler; J1708
 * enters through AcceptJ1708Message. Each client filters what it is given and either queues it for
 * the Read methods or pushes it through its callback. Sent CAN and J1708 messages are also queued
 * for reposting, which a background thread drains about once a second so that clients see each
 * other's traffic; the stack echoes J1939 sends through RepostJ1939MessageProvider. A second
 * thread removes clients whose callbacks failed, and AddClient and RemoveClient hold back incoming
 * processing while they change the client list and the per-protocol subscription map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using RP1210Params = Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared.RP1210Parameters;
using J939Types = Seldelio.ZENDAVIK.J1939.Types;
using Msg939Fn = Seldelio.ZENDAVIK.J1939.Types.J1939MessageFunctions;
using Stack939 = Seldelio.ZENDAVIK.J1939.Stack;
using Std = Seldelio.ZENDAVIK.Support;
using Thread = Seldelio.ZENDAVIK.Support.ThreadTracker;
using Queue = Seldelio.ZENDAVIK.Support.Collections;
using Delegates = Seldelio.ZENDAVIK.Support.Delegates;

using J708Types = Seldelio.ZENDAVIK.J1708.Types.J1708Types;

namespace Seldelio.ZENDAVIK.DriverSuite.RP1210.Server
{
   // Inside the namespace, so they are not hidden by the namespaces Seldelio.ZENDAVIK.CAN and DriverSuite.XAPI
   using XAPI = Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
   using CAN = Seldelio.ZENDAVIK.CAN.Types;

   public class RP1210Server
   {
      #region Constants
      /// <summary>
      /// Sleep between passes of ZombieSweeper, so a client marked disconnected is removed within
      /// about two seconds of being marked.
      /// </summary>
      private const int ZOMBIE_SWEEPER_THREAD_PERIOD_ms = 2 * 1000;  // time in millisec
      /// <summary>
      /// Longest wait of MessageReposter between passes; a Repost* call sets repostController and
      /// ends the wait early.
      /// </summary>
      private const int REPOSTER_THREAD_PERIOD_ms = 1 * 1000;  // time in millisec
      #endregion

      #region Private members
      /// <summary>
      /// Every registered client. AddClient and RemoveClient close processingSemaphore around their
      /// changes so that AcceptCANMessage and AcceptJ1708Message calls arriving meanwhile wait
      /// instead of walking a list that is changing.
      /// </summary>
      private List<RP1210Client> clients;
      /// <summary>
      /// Ids reserved by GetNextClientId, guarded by locking this list itself; an id goes back to
      /// the pool only through ReleaseClientId in RemoveClient.
      /// </summary>
      private List<Int16> usedClientIdentifiers;
      /// <summary>
      /// Whether incoming traffic of each protocol is passed on. The Accept methods test this
      /// first, and J1939 also needs the CAN entry enabled, because frames reach the stack only
      /// from inside the CAN-enabled branch of AcceptCANMessage.
      /// </summary>
      private Dictionary<RP1210Params.ConnectionProtocol, DataSubscriptionState> protocolSubscriptions;
      /// <summary>
      /// Reassembles J1939 messages from CAN frames posted to it and sends client messages,
      /// transmitting through this class's SendCANFrame and SendCANFrames wrappers rather than the
      /// raw providers.
      /// </summary>
      private Seldelio.ZENDAVIK.J1939.Stack.J1939Stack j1939Stack;
      private CAN.CANFrameFunctions.SendCANFrameDelegate SendCANFrameProvider;
      private CAN.CANFrameFunctions.SendCANFramesDelegate SendCANFramesProvider;
      /// <summary>
      /// Transmits a batch in one provider call, then queues for reposting each frame whose tuple
      /// flag is true; with no provider set the flagged frames are still reposted. Example: three
      /// tuples flagged true, false, true give one provider call and two RepostCANMessage calls,
      /// both on busId.
      /// </summary>
      private void SendCANFrames(List<Tuple<CAN.CANFrame, bool>> cf, Std.Types.TargetCANBus busId)
      {
         SendCANFramesProvider?.Invoke(cf, busId);

         foreach (var frame in cf)
         {
            if (frame.Item2)
               RepostCANMessage(frame.Item1, busId);
         }
      }
      /// <summary>
      /// Single-frame counterpart of SendCANFrames: the loopback flag goes to the provider and also
      /// decides whether the frame is queued for reposting to this server's own clients.
      /// </summary>
      private void SendCANFrame(CAN.CANFrame cf, Std.Types.TargetCANBus busId, bool loopback)
      {
         SendCANFrameProvider?.Invoke(cf, busId, loopback);

         if (loopback)
            RepostCANMessage(cf, busId);
      }
      /// <summary>
      /// GetStatus invokes this directly with no null check, so the constructor argument must not
      /// be null.
      /// </summary>
      private Delegates.IsHardwareConnectedDelegate IsHardwareConnected;

      /// <summary>
      /// Created by ZombieSweeper and MessageReposter and cancelled by Shutdown. The tokens are
      /// only passed to Task.Factory.StartNew; the running loops stop on shutdownRequested, not on
      /// the tokens.
      /// </summary>
      private CancellationTokenSource zombieSweeperCancellationSource;
      private CancellationTokenSource reposterThreadCancellationSource;

      /// <summary>
      /// AddClient subscribes the XAPI subscriber to raw CAN or raw J1708 through this;
      /// UnsubscribeData is called by RemoveClient when the last client needing that feed leaves.
      /// </summary>
      private Delegates.SubscribeDataDelegate SubscribeData;
      private Delegates.UnsubscribeDataDelegate UnsubscribeData;

      /// <summary>
      /// Signalled while incoming traffic may be processed. SuspendProcessing resets it and the
      /// Accept methods then block in WaitOne until ResumeProcessing sets it again.
      /// </summary>
      private ManualResetEvent processingSemaphore;

      /// <summary>
      /// Read by both background loops at the top of each pass; once true, each loop finishes its
      /// current wait and exits.
      /// </summary>
      private bool shutdownRequested;
      #endregion

      #region Constructor
      /// <summary>
      /// Stores the transport and subscription delegates, creates empty client and repost state,
      /// builds the J1939 stack around this class's send wrappers and starts both background
      /// threads. Processing is resumed before the threads start, so traffic arriving after
      /// construction is not held at processingSemaphore.
      /// </summary>
      public RP1210Server(CAN.CANFrameFunctions.SendCANFrameDelegate sendCANFrame, 
                          CAN.CANFrameFunctions.SendCANFramesDelegate sendCANFrames,
                          J708Types.J1708MessageXferDelegate sendJ1708Message,
                          Delegates.IsHardwareConnectedDelegate isHardwareConnected,
                          Delegates.SubscribeDataDelegate subscribeData, Delegates.UnsubscribeDataDelegate unsubscribeData,
                          XAPI.SystemSettings settings,
                          Delegates.GetElapsedTimeDelegate getConnectionTimeProvider)
      {
         SendCANFrameProvider = sendCANFrame;
         SendCANFramesProvider = sendCANFrames;
         SendJ1708MessageInternal = sendJ1708Message;
         IsHardwareConnected = isHardwareConnected;

         SubscribeData = subscribeData;
         UnsubscribeData = unsubscribeData;

         clients = new List<RP1210Client>();
         usedClientIdentifiers = new List<Int16>();
         lastCANReceiveTime = lastJ1939ReceiveTime = lastJ1708ReceiveTime = 0;

         j1939MessageRepostQueue = new Dictionary<Guid, GenericRepostObject>();
         canMessageRepostQueue = new Dictionary<Guid, GenericRepostObject>();
         j1708MessageRepostQueue = new Dictionary<Guid, GenericRepostObject>();

         systemSettings = settings;
         // Keeps the stack's BAM inter-packet space in step with later settings changes; the
         // current value is also applied once, just after the stack is created.
         systemSettings.SettingsUpdated += SystemSettingsUpdated;

         // Starts unsignalled; each Repost* call sets it to wake the reposter thread before its
         // one-second timeout.
         repostController = new ManualResetEvent(false);
         GetConnectionTime = getConnectionTimeProvider;

         processingSemaphore = new ManualResetEvent(false);

         // Every protocol starts disabled, so incoming traffic is dropped until AddClient enables
         // the protocol of a new client.
         protocolSubscriptions = new Dictionary<RP1210Params.ConnectionProtocol, DataSubscriptionState>
         {
            { RP1210Params.ConnectionProtocol.J1939, DataSubscriptionState.Disabled },
            { RP1210Params.ConnectionProtocol.CAN, DataSubscriptionState.Disabled },
            { RP1210Params.ConnectionProtocol.J1708, DataSubscriptionState.Disabled }
         };

         // Passing SendCANFrame and SendCANFrames means loopback frames the stack transmits are
         // also reposted to this server's CAN clients; RepostJ1939MessageProvider is the stack's
         // way of echoing a sent J1939 message back into J1939MessageHandler.
         j1939Stack = new Stack939.J1939Stack(new CAN.CANFrameFunctions.SendCANFrameDelegate(SendCANFrame), new CAN.CANFrameFunctions.SendCANFramesDelegate(SendCANFrames), RepostJ1939MessageProvider, getConnectionTimeProvider);
         j1939Stack.SetBAMInterPacketSpace(systemSettings.J1939TPBAMInterPacketSpace);

         // Assembled messages from the stack arrive here as non-reposts and are delivered by bus
         // and destination address.
         j1939Stack.MessageReceived += J1939MessageHandler;

         // One receive controller application is created for each of the five target buses and its
         // id kept by bus.
         j1939ReceiveControllerApplications = new Dictionary<Std.Types.TargetCANBus, int>
         {
            { Std.Types.TargetCANBus.BusA, j1939Stack.CreateDummyReceiveCA(Std.Types.TargetCANBus.BusA) },
            { Std.Types.TargetCANBus.BusB, j1939Stack.CreateDummyReceiveCA(Std.Types.TargetCANBus.BusB) },
            { Std.Types.TargetCANBus.BusC, j1939Stack.CreateDummyReceiveCA(Std.Types.TargetCANBus.BusC) },
            { Std.Types.TargetCANBus.BusD, j1939Stack.CreateDummyReceiveCA(Std.Types.TargetCANBus.BusD) },
            { Std.Types.TargetCANBus.Aux, j1939Stack.CreateDummyReceiveCA(Std.Types.TargetCANBus.Aux) }
         };

         // Without this the first AcceptCANMessage or AcceptJ1708Message would block in WaitOne
         // until an AddClient call resumed processing.
         ResumeProcessing();
         
         // Both start long-running tasks and return at once.
         MessageReposter();
         ZombieSweeper();
      }
      #endregion

      #region Public methods
      #region Connection Management methods
      /// <summary>
      /// Reserves the lowest id from 0 to 127 not yet in use and returns true; when all 128 are
      /// taken it returns false and id keeps 133. Example: with 0, 1 and 3 in use, id becomes 2 and
      /// 2 joins the used list. Search and add run under one lock, so two concurrent callers cannot
      /// reserve the same id.
      /// </summary>
      private bool GetNextClientId(out Int16 id)
      {
         id = 133;
         Int16 ndx = 0;

         lock (usedClientIdentifiers)
         {
            while (ndx < 128)
            {
               if (!usedClientIdentifiers.Contains(ndx))
               {
                  usedClientIdentifiers.Add(ndx);

                  id = ndx;
                  return true;
               }

               ++ndx;
            }
         }
         
         return false;
      }

      /// <summary>
      /// An id that is not in use is ignored.
      /// </summary>
      private void ReleaseClientId(Int16 id)
      {
         lock (usedClientIdentifiers)
         {
            if (usedClientIdentifiers.Contains(id))
               usedClientIdentifiers.Remove(id);
         }
      }

      /// <summary>
      /// Handler for systemSettings.SettingsUpdated, subscribed in the constructor.
      /// </summary>
      private void SystemSettingsUpdated()
      {
         j1939Stack.SetBAMInterPacketSpace(systemSettings.J1939TPBAMInterPacketSpace);
      }

      /// <summary>
      /// Re-enters J1939MessageHandler as a repost on the bus and client recorded in the
      /// attributes, so the sending client is left out and other clients on that bus see the
      /// message.
      /// </summary>
      private void RepostJ1939MessageProvider(J939Types.J1939Message msg, Stack939.J1939MessageAttributes attr)
      {
         J1939MessageHandler(msg, attr.SourceBus, attr.ClientLink, true);
      }

      /// <summary>
      /// Called when the target connects or disconnects. On connection the client-held
      /// controller applications claim their addresses again, since the network has not heard
      /// them from this target.
      /// </summary>
      public void NotifyTargetConnectionStateChanged(bool connected)
      {
         // A disconnect does nothing here; on connect each entry of ManagedSourceAddressesList has
         // its claim forced again.
         if (connected)
         {
            foreach (var ca in j1939Stack.ManagedSourceAddressesList())
               j1939Stack.ForceStackAddressClaim(ca.CaID);
         }
      }
      #endregion

      #region Background threads

      /// <summary>
      /// Sets the stop flag before cancelling; the loops exit after their current wait, up to one
      /// or two seconds later, and the stack is shut down without waiting for them.
      /// </summary>
      public void Shutdown()
      {
         shutdownRequested = true;
         reposterThreadCancellationSource.Cancel();
         zombieSweeperCancellationSource.Cancel();

         j1939Stack.Shutdown();
      }

      /// <summary>
      /// Starts a long-lived task that, each pass, empties the J1939, CAN and J1708 repost queues
      /// and feeds their messages back through the receive paths. Each queue is copied into
      /// classicOrdering under its own lock and dispatched after the lock is released, so Repost*
      /// callers are not held up while messages are delivered.
      /// </summary>
      private void MessageReposter()
      {
         reposterThreadCancellationSource = new CancellationTokenSource();
         var reposterThreadCancelToken = reposterThreadCancellationSource.Token;

         Task.Factory.StartNew(() =>
         {
            var reposterThreadId = Thread.AddThread(new Thread.ThreadInfo
            {
               ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
               HostingFunction = "RP1210 server message reposter thread"
            });

            // Scratch list reused for all three queues; it is cleared after each dispatch so one
            // protocol's messages never reach another protocol's handler.
            var classicOrdering = new List<GenericRepostObject>();

            while (!shutdownRequested)
            {
               lock (j1939MessageRepostQueue)
               {
                  // J1939 reposts are dispatched oldest first by the connection-time timestamp set
                  // when queued; the CAN and J1708 queues below are not sorted and follow the
                  // dictionary's enumeration order.
                  foreach (var msgPair in from x in j1939MessageRepostQueue orderby x.Value.Timestamp ascending select x)
                  {
                     // Entries whose Msg is not a J1939Message are not dispatched; they are
                     // discarded when the queue is cleared.
                     if (msgPair.Value.Msg is J939Types.J1939Message)
                     {
                        var repostMessage = new GenericRepostObject(0)
                        {
                           Bus = msgPair.Value.Bus,
                           Client = msgPair.Value.Client,
                           Msg = new J939Types.J1939Message(msgPair.Value.Msg as J939Types.J1939Message),
                           Timestamp = msgPair.Value.Timestamp
                        };

                        classicOrdering.Add(repostMessage);
                     }
                  }

                  // Cleared while still locked, so an entry added after the copy stays for the
                  // next pass.
                  j1939MessageRepostQueue.Clear();
               }

               // Each message is delivered as a repost with the bus and client it was queued with,
               // so J1939MessageHandler leaves out the sending client.
               foreach (var repostMessage in classicOrdering)
                  J1939MessageHandler(repostMessage.Msg as J939Types.J1939Message, repostMessage.Bus, repostMessage.Client, true);

               classicOrdering.Clear();

               lock (canMessageRepostQueue)
               {
                  foreach (var msgPair in canMessageRepostQueue)
                  {
                     if (msgPair.Value.Msg is CAN.CANFrame)
                     {
                        // Bus is not set on this object: the bus travels in the frame's BusId,
                        // which RepostCANMessage stamped, and AcceptCANMessage matches clients on
                        // that.
                        var repostMessage = new GenericRepostObject(0)
                        {
                           Client = msgPair.Value.Client,
                           Msg = new CAN.CANFrame(msgPair.Value.Msg as CAN.CANFrame),
                           Timestamp = msgPair.Value.Timestamp
                        };

                        classicOrdering.Add(repostMessage);
                     }
                  }

                  canMessageRepostQueue.Clear();
               }

               // Client is null for CAN reposts and AcceptCANMessage ignores it, so a looped-back
               // frame reaches every CAN client on its bus, the sender included, and is posted to
               // the J1939 stack when J1939 is enabled.
               foreach (var repostMessage in classicOrdering)
                  AcceptCANMessage(repostMessage.Msg as CAN.CANFrame, repostMessage.Client);

               classicOrdering.Clear();

               lock (j1708MessageRepostQueue)
               {
                  foreach (var msgPair in j1708MessageRepostQueue)
                  {
                     if (msgPair.Value.Msg is J708Types.J1708Message)
                     {
                        var repostMessage = new GenericRepostObject(0)
                        {
                           Client = msgPair.Value.Client,
                           Msg = new J708Types.J1708Message(msgPair.Value.Msg as J708Types.J1708Message),
                           Timestamp = msgPair.Value.Timestamp
                        };

                        classicOrdering.Add(repostMessage);
                     }
                  }

                  j1708MessageRepostQueue.Clear();
               }

               // J1708 reposts carry their sending client and isRepost true, so AcceptJ1708Message
               // delivers to every other J1708 client but not the sender.
               foreach (var repostMessage in classicOrdering)
                  AcceptJ1708Message(repostMessage.Msg as J708Types.J1708Message, repostMessage.Client, true);

               classicOrdering.Clear();

               // Reset comes before the wait so that a Set from a Repost* call during the wait
               // wakes the loop early; otherwise the next pass starts after
               // REPOSTER_THREAD_PERIOD_ms.
               repostController.Reset();
               repostController.WaitOne(REPOSTER_THREAD_PERIOD_ms);
            }

            // Records the end of this thread with the tracker it registered with at start.
            Thread.MarkStopped(reposterThreadId);

         }, reposterThreadCancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      }

      /// <summary>
      /// Starts a long-lived task that every ZOMBIE_SWEEPER_THREAD_PERIOD_ms removes clients
      /// flagged RemoteClientDisconnected, which QueueMessage sets when an event callback throws.
      /// </summary>
      private void ZombieSweeper()
      {
         zombieSweeperCancellationSource = new CancellationTokenSource();
         var zombieSweeperCancelToken = zombieSweeperCancellationSource.Token;

         Task.Factory.StartNew(() =>
         {
            var zombieSweeperThreadId = Thread.AddThread(new Thread.ThreadInfo
            {
               ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
               HostingFunction = "RP1210 server zombie sweeper thread"
            });

            while (!shutdownRequested)
            {
               // Ids are collected first and removed afterwards because RemoveClient changes
               // clients, and changing a List<T> while a query enumerates it throws.
               List<Int16> clientsTerminate = new List<Int16>();

               foreach (var client in from x in clients where x.RemoteClientDisconnected select x)
                  clientsTerminate.Add(client.ClientId);

               foreach (var clientId in clientsTerminate)
                  RemoveClient(clientId);

               System.Threading.Thread.Sleep(ZOMBIE_SWEEPER_THREAD_PERIOD_ms);
            }

            Thread.MarkStopped(zombieSweeperThreadId);

         }, zombieSweeperCancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      }

      /// <summary>
      /// Linear search over clients by id; returns null when none matches, which each caller in
      /// this class turns into 0x81.
      /// </summary>
      private RP1210Client GetClient(Int16 clientId, int lockPriority = 1000)
      {
         RP1210Client foundClient = null;

         foundClient = (from c in clients where c.ClientId == clientId select c).FirstOrDefault();

         return foundClient;
      }
      #endregion

      #region Protocol message callback handling

      #region Packet handlers
      /// <summary>
      /// Delivers a J1939 message to J1939 clients on the given bus. A received message goes to
      /// each such client that has no claimed address, whose address equals the destination, or
      /// when the destination is 255, the J1939 global address. A repost goes only to the other
      /// J1939 clients on the bus and needs an RP1210Client as client; with null nothing is
      /// delivered. Example: a repost from client 3 with source 0x10 and destination 0x20 reaches a
      /// client on that bus holding 0x20 or 0x10, or one with no claim, and skips one holding 0x30.
      /// </summary>
      private void J1939MessageHandler(J939Types.J1939Message msg, Std.Types.TargetCANBus bus, object client, bool isRepost = false)
      {
         // Stamped for reposts as well, so GetStatus counts the server's own J1939 transmissions
         // as traffic.
         lastJ1939ReceiveTime = Std.PTime.GetMillis();

         // The list copy is what the delivery loops below walk.
         var j1939Clients = clients.Where(x => x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939).ToList();

         if (!isRepost)
         {
            foreach (var targetClient in j1939Clients.Where(x => x.XapiConnection.SelectedCANBus == bus && (!x.J1939Config.IsAddressClaimed || x.J1939Config.SourceAddress == msg.DestinationAddress || msg.DestinationAddress == 255)))
               targetClient.QueueMessage(msg);
         }
         else // reposting
         {
            if (client != null)
            {
               if (client is RP1210Client)
               {
                  foreach (var targetClient in j1939Clients.Where(x => x.ClientId != (client as RP1210Client).ClientId && x.XapiConnection.SelectedCANBus == bus))
                  {
                     // Skips a client only when it has claimed an address that is neither the
                     // destination nor the source; clients sharing the sender's address therefore
                     // receive the message too.
                     if (targetClient.J1939Config.IsAddressClaimed && targetClient.J1939Config.SourceAddress != msg.DestinationAddress &&
                         targetClient.J1939Config.IsAddressClaimed && targetClient.J1939Config.SourceAddress != msg.SourceAddress && targetClient.J1939Config.IsAddressClaimed)
                        continue;

                     targetClient.QueueMessage(msg);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Millisecond readings of Std.PTime.GetMillis at the last call of the matching handler,
      /// starting at 0; GetStatus compares the J1939 and CAN ones with the current time for its
      /// one-second traffic flags.
      /// </summary>
      private long lastJ1939ReceiveTime;
      private long lastCANReceiveTime;
      private long lastJ1708ReceiveTime;
      /// <summary>
      /// Ids of the per-bus receive controller applications created in the constructor, keyed by
      /// bus.
      /// </summary>
      private Dictionary<Std.Types.TargetCANBus, int> j1939ReceiveControllerApplications;
      /// <summary>
      /// Pending reposts keyed by a fresh Guid per entry, filled by the Repost* methods under a
      /// lock on the dictionary itself and emptied by MessageReposter under the same lock.
      /// </summary>
      private Dictionary<Guid, GenericRepostObject> j1939MessageRepostQueue;
      private Dictionary<Guid, GenericRepostObject> canMessageRepostQueue;
      private Dictionary<Guid, GenericRepostObject> j1708MessageRepostQueue;
      private XAPI.SystemSettings systemSettings;
      /// <summary>
      /// Hardware J1708 transmit delegate, called by SendJ1708Message after the message is queued
      /// for reposting.
      /// </summary>
      private J708Types.J1708MessageXferDelegate SendJ1708MessageInternal;

      /// <summary>
      /// Entry point for J1708 traffic from the hardware and from MessageReposter. After waiting
      /// out any suspension, and only while J1708 is enabled, it gives a received message to every
      /// J1708 client and a repost to every J1708 client except the sender; a repost with a null
      /// client is dropped.
      /// </summary>
      public void AcceptJ1708Message(J708Types.J1708Message msg, object client = null, bool isRepost = false)
      {
         lastJ1708ReceiveTime = Std.PTime.GetMillis();
         // The receive time is stamped before this wait, so it moves even for traffic later
         // dropped as disabled.
         processingSemaphore.WaitOne();

         if (protocolSubscriptions[RP1210Params.ConnectionProtocol.J1708] == DataSubscriptionState.Enabled)
         {
            if (!isRepost)
            {
               foreach (var targetClient in (from x in clients where x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1708 select x).ToList())
                  targetClient.QueueMessage(msg);
            }
            else if (client != null)
            {
               // client must be an RP1210Client here; the sender is recognised by ClientId.
               foreach (var targetClient in (from x in clients where x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1708 && x.ClientId != (client as RP1210Client).ClientId select x).ToList())
                  targetClient.QueueMessage(msg);
            }
         }
      }

      /// <summary>
      /// Entry point for raw CAN frames from the hardware and looped-back frames from
      /// MessageReposter. Only while CAN is enabled, the frame goes to CAN clients whose selected
      /// bus equals its BusId and, if J1939 is enabled too, is posted to the J1939 stack. The
      /// client argument is not used.
      /// </summary>
      public void AcceptCANMessage(CAN.CANFrame cf, object client = null)
      {
         lastCANReceiveTime = Std.PTime.GetMillis();
         processingSemaphore.WaitOne();

         if (protocolSubscriptions[RP1210Params.ConnectionProtocol.CAN] == DataSubscriptionState.Enabled)
         {
            // Echoing...
            foreach (var targetClient in (from x in clients where x.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN && x.XapiConnection.SelectedCANBus == cf.BusId select x).ToList())
               targetClient.QueueMessage(cf);

            // Load stack
            if (protocolSubscriptions[RP1210Params.ConnectionProtocol.J1939] == DataSubscriptionState.Enabled)
               j1939Stack.PostRawMessage(cf);
         }
      }

      /// <summary>
      /// Frames are handled one by one in list order, each passing through the processingSemaphore
      /// wait.
      /// </summary>
      public void AcceptCANMessages(List<CAN.CANFrame> frames)
      {
         foreach (var frame in frames)
            AcceptCANMessage(frame, null);
      }
      #endregion
      #region System configuration methods
      /// <summary>
      /// Registers a client for the legacy protocol in ci, returns its id and enables that
      /// protocol's incoming traffic; a None protocol returns -1 and changes nothing. Processing is
      /// suspended while the id is reserved, the client added and the raw feed subscribed: raw CAN
      /// for both J1939 and CAN, raw J1708 for J1708. New clients start with filtering set to deny
      /// everything, so nothing reaches them until filters or pass-all are set.
      /// </summary>
      public Int16 AddClient(XAPI.XAPIConnectionInfo ci, int queueSize, Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared.RP1210Parameters.ReceiveMode receiveMode, CallbackObject receiveCallback)
      {
         Int16 retVal = -1;

         if (ci.Legacy.Protocol != RP1210Params.ConnectionProtocol.None)
         {
            SuspendProcessing();

            Int16 newId;
            // If all 128 ids are in use no client is added, and newId, left at 133 by
            // GetNextClientId, is what the method returns.
            if (GetNextClientId(out newId))
            {
               // Clients are created with J1939 packetising off and the requested queue size,
               // receive mode and callback.
               clients.Add(new RP1210Client(newId, ci, false, queueSize, receiveMode, receiveCallback));
               retVal = newId;

               switch (ci.Legacy.Protocol)
               {
                  case RP1210Params.ConnectionProtocol.J1939:
                  case RP1210Params.ConnectionProtocol.CAN:
                     SubscribeData(Std.Types.DataSubscriptionTypes.RawCAN, Std.Types.DataSubscriberIdentifier.XAPI);
                     break;
                  case RP1210Params.ConnectionProtocol.J1708:
                     SubscribeData(Std.Types.DataSubscriptionTypes.RawJ1708, Std.Types.DataSubscriberIdentifier.XAPI);
                     break;
                  default:
                     break;
               }
            }
            else
               retVal = newId;

            ResumeProcessing();

            protocolSubscriptions[ci.Legacy.Protocol] = DataSubscriptionState.Enabled;

            switch (ci.Legacy.Protocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  // Enabling CAN here lets AcceptCANMessage reach its stack-posting branch for a
                  // J1939-only setup.
                  protocolSubscriptions[RP1210Params.ConnectionProtocol.CAN] = DataSubscriptionState.Enabled;
                  break;
               default:
                  break;
            }
         }

         return retVal;
      }

      /// <summary>
      /// Removes the client with this id and, when it was the last of its protocol, disables that
      /// protocol's delivery and unsubscribes its raw feed. Raw CAN serves both J1939 and CAN, so
      /// it is unsubscribed only when neither remains. Also drops the client's J1939 controller
      /// application when no other client shares it, and frees the id. Returns 0, or 0x81 when no
      /// client has the id; processing is suspended throughout.
      /// </summary>
      public Int16 RemoveClient(Int16 clientId)
      {
         Int16 retVal = -1;

         SuspendProcessing();

         var client = (from x in clients where x.ClientId == clientId select x).FirstOrDefault();

         if (client != null)
         {
            clients.Remove(client);

            retVal = 0;
            // Counted after the removal, so zero means this was the last client of its protocol.
            var numClientsProtocol = (from x in clients where x.ConnectionProtocol == client.ConnectionProtocol select x).ToList().Count;

            if (numClientsProtocol == 0)
            {
               protocolSubscriptions[client.ConnectionProtocol] = DataSubscriptionState.Disabled;

               switch (client.ConnectionProtocol)
               {
                  case RP1210Params.ConnectionProtocol.J1939:
                  case RP1210Params.ConnectionProtocol.CAN:
                     // Raw CAN stays subscribed (and CAN enabled for the stack) while any client of
                     // the other protocol remains.
                     var otherProtocolCount = (from x in clients where x.ConnectionProtocol == (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN ? RP1210Params.ConnectionProtocol.J1939 : RP1210Params.ConnectionProtocol.CAN) select x).ToList().Count;
                     // Example: removing the last CAN client while two J1939 clients remain first
                     // disables CAN, then finds two clients of the other protocol and sets CAN
                     // back to Enabled, so the stack keeps being fed.
                     if (otherProtocolCount == 0)
                        UnsubscribeData(Std.Types.DataSubscriptionTypes.RawCAN, Std.Types.DataSubscriberIdentifier.XAPI);
                     else if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN)
                        protocolSubscriptions[RP1210Params.ConnectionProtocol.CAN] = DataSubscriptionState.Enabled;
                     break;
                  case RP1210Params.ConnectionProtocol.J1708:
                     UnsubscribeData(Std.Types.DataSubscriptionTypes.RawJ1708, Std.Types.DataSubscriberIdentifier.XAPI);
                     break;
                  default:
                     break;
               }
            }

            switch (client.ConnectionProtocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  {
                     // The stack's controller application is removed only when no remaining J1939
                     // client holds the same id; clients that joined an existing address through
                     // ProtectJ1939Address share one.
                     var count = (from x in (from x in clients where x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939 select x).ToList() where x.J1939Config.ControllerApplicationId == client.J1939Config.ControllerApplicationId select x).Count();
                     if (count == 0)
                        j1939Stack.RemoveControllerApplication(client.J1939Config.ControllerApplicationId);
                  }
                  break;
               default:
                  break;
            }

            // The id becomes available to GetNextClientId again only after the client has left the
            // list.
            ReleaseClientId(clientId);
         }
         else
            retVal = 0x81;

         ResumeProcessing();

         return retVal;
      }
      #endregion

      #region Protocol reading functions
      /// <summary>
      /// Takes the next queued J1939 message for a polling client. returnValue is 0 with
      /// messageRead false when PopMessage gives null, which includes every Event-mode client; it
      /// is 0x88 for a client of another protocol and 0x81 for an unknown id, with null returned in
      /// both cases.
      /// </summary>
      public J939Types.J1939Message ReadJ1939Message(Int16 clientId, out Int16 returnValue, out bool messageRead)
      {
         J939Types.J1939Message retVal = null;
         messageRead = false;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
            {
               retVal = client.PopMessage() as J939Types.J1939Message;

               messageRead = (retVal == null) ? false : true;

               returnValue = 0;
            }
            else
               returnValue = 0x88;
         }
         else
            returnValue = 0x81;

         return retVal;
      }

      /// <summary>
      /// Same flow as ReadJ1939Message, for a CAN client's frame queue and with the same return
      /// codes.
      /// </summary>
      public CAN.CANFrame ReadCANMessage(Int16 clientId, out Int16 returnValue, out bool messageRead)
      {
         CAN.CANFrame retVal = null;
         messageRead = false;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN)
            {
               retVal = client.PopMessage() as CAN.CANFrame;

               messageRead = (retVal == null) ? false : true;

               returnValue = 0;
            }
            else
               returnValue = 0x88;
         }
         else
            returnValue = 0x81;

         return retVal;
      }
      /// <summary>
      /// Same flow as ReadJ1939Message, for a J1708 client's queue and with the same return codes.
      /// </summary>
      public J708Types.J1708Message ReadJ1708Message(Int16 clientId, out Int16 returnValue, out bool messageRead)
      {
         J708Types.J1708Message retVal = null;
         messageRead = false;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1708)
            {
               retVal = client.PopMessage() as J708Types.J1708Message;

               messageRead = (retVal == null) ? false : true;

               returnValue = 0;
            }
            else
               returnValue = 0x88;
         }
         else
            returnValue = 0x81;

         return retVal;
      }
      #endregion

      #region Protocol writing functions
      /// <summary>
      /// Sends from the client's controller application. Data over 1785 bytes gives 0x8D, another
      /// protocol 0x88, an unknown id 0x81. Over 8 bytes, the message is sent only when the stack
      /// reports the address claimed, else 0x99 when IsInitialAddressClaimed is true and 0x9D when
      /// not; its attributes carry the client and bus for the stack's echo. Up to 8 bytes, it goes
      /// to the stack with empty attributes and no claim check.
      /// </summary>
      public Int16 SendJ1939Message(Int16 clientId, J939Types.J1939Message msg)
      {
         Int16 retVal = -1;

         if (msg.DataLength <= 1785)
         {
            var client = GetClient(clientId, 100);

            if (client != null)
            {
               if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
               {
                  // Counted for every request from a J1939 client within the size limit, before
                  // the claim check, so refused long messages are counted too.
                  client.J1939Config.XapiConnection.Legacy.J1939.MessagesSent++;

                  if (msg.DataLength > 8)
                  {
                     if (j1939Stack.IsAddressClaimed(client.J1939Config.ControllerApplicationId))
                     {
                        j1939Stack.SendMessage(client.J1939Config.ControllerApplicationId, msg, new Stack939.J1939MessageAttributes() { ClientLink = client, SourceBus = client.XapiConnection.SelectedCANBus });
                        retVal = 0;
                     }
                     else if (j1939Stack.IsInitialAddressClaimed(client.J1939Config.ControllerApplicationId))
                        retVal = 0x99;
                     else
                        retVal = 0x9D;
                  }
                  else
                  {
                     j1939Stack.SendMessage(client.J1939Config.ControllerApplicationId, msg, new Stack939.J1939MessageAttributes());
                     retVal = 0;
                  }
               }
               else
                  retVal = 0x88;
            }
            else
               retVal = 0x81;
         }
         else
            retVal = 0x8D;

         return retVal;
      }

      /// <summary>
      /// Queues a J1939 message for MessageReposter with the connection time as its timestamp, the
      /// client's selected bus and the client itself, then wakes the reposter; returns the new
      /// entry's key.
      /// </summary>
      private Guid RepostJ1939Message(J939Types.J1939Message msg, RP1210Client c)
      {
         var newGuid = Guid.NewGuid();

         lock (j1939MessageRepostQueue)
            j1939MessageRepostQueue.Add(newGuid, new GenericRepostObject(GetConnectionTime()) { Msg = new J939Types.J1939Message(msg), Bus = c.XapiConnection.SelectedCANBus, Client = c });

         repostController.Set();

         return newGuid;
      }

      /// <summary>
      /// The new frame's BusId is set to busId because the reposter passes on only the frame, not
      /// the Bus field, and AcceptCANMessage picks clients by BusId.
      /// </summary>
      private Guid RepostCANMessage(CAN.CANFrame msg, Std.Types.TargetCANBus busId)
      {
         var newGuid = Guid.NewGuid();

         lock (canMessageRepostQueue)
            canMessageRepostQueue.Add(newGuid, new GenericRepostObject(GetConnectionTime()) { Msg = new CAN.CANFrame(msg) { BusId = busId }, Bus = busId, Client = null });

         repostController.Set();
         
         return newGuid;
      }

      /// <summary>
      /// Like RepostJ1939Message for J1708; the sender is stored so AcceptJ1708Message can leave it
      /// out.
      /// </summary>
      private Guid RepostJ1708Message(J708Types.J1708Message msg, RP1210Client c)
      {
         var newGuid = Guid.NewGuid();

         lock (j1708MessageRepostQueue)
            j1708MessageRepostQueue.Add(newGuid, new GenericRepostObject(GetConnectionTime()) { Msg = new J708Types.J1708Message(msg), Bus = c.XapiConnection.SelectedCANBus, Client = c });

         repostController.Set();

         return newGuid;
      }

      /// <summary>
      /// Time source for repost timestamps, also handed to the J1939 stack in the constructor.
      /// </summary>
      private Delegates.GetElapsedTimeDelegate GetConnectionTime;
      private ManualResetEvent repostController;

      /// <summary>
      /// Sends a raw CAN frame of at most 8 data bytes on the client's selected bus with loopback
      /// on, so it is also reposted to CAN clients on that bus and, with J1939 enabled, to the
      /// stack. Returns 0, 0x8D for a DLC over 8, 0x88 for a client of another protocol and 0x81
      /// for an unknown id.
      /// </summary>
      public Int16 SendCANMessage(Int16 clientId, CAN.CANFrame msg)
      {
         Int16 retVal = -1;

         if (msg.DLC <= 8)
         {
            var client = GetClient(clientId, 100);

            if (client != null)
            {
               if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN)
               {
                  client.CANConfig.XapiConnection.Legacy.CAN.MessagesSent++;

                  SendCANFrame(msg, client.XapiConnection.SelectedCANBus, true);
                  retVal = 0;
               }
               else
                  retVal = 0x88;
            }
            else
               retVal = 0x81;
         }
         else
            retVal = 0x8D;

         return retVal;
      }
      /// <summary>
      /// Sends a J1708 message of at most 28 bytes. The repost is queued before the hardware send,
      /// and other J1708 clients receive it on MessageReposter's next pass. Returns 0, 0x8D when
      /// too long, 0x88 for another protocol and 0x81 for an unknown id.
      /// </summary>
      public Int16 SendJ1708Message(Int16 clientId, J708Types.J1708Message msg)
      {
         Int16 retVal = -1;

         if (msg.Length <= 28)
         {
            var client = GetClient(clientId, 100);

            if (client != null)
            {
               if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1708)
               {
                  client.J1708Config.XapiConnection.Legacy.J1708.MessagesSent++;

                  RepostJ1708Message(msg, client);
                  SendJ1708MessageInternal(msg);
                  retVal = 0;
               }
               else
                  retVal = 0x88;
            }
            else
               retVal = 0x81;
         }
         else
            retVal = 0x8D;

         return retVal;
      }

      /// <summary>
      /// Empties the client's receive queue; Event-mode clients have no queue and are left as they
      /// are, still returning 0.
      /// </summary>
      public Int16 DumpBuffers(Int16 clientId)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.DumpBuffers();
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Applies a bus change to the client whose XapiConnection has the same Uid; null input or an
      /// unknown Uid does nothing. For a J1939 client holding a claimed address, the stack's
      /// controller application is moved to the new bus only when no other J1939 client shares it,
      /// and the address is then protected again with the same address and NAME.
      /// </summary>
      public void ClientSelectedCANBusChanged(XAPI.XAPIConnectionInfo c)
      {
         RP1210Client changeClient = null;

         if (c != null)
         {
            var client = clients.FirstOrDefault(x => x.XapiConnection.Uid == c.Uid);

            if (client != null)
            {
               // J1939Config, CANConfig and J1708Config hold this same XapiConnection object, so
               // they see the new bus as well.
               if (client.XapiConnection.SelectedCANBus != c.SelectedCANBus)
                  client.XapiConnection.SelectedCANBus = c.SelectedCANBus;

               if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
               {
                  if (client.J1939Config.IsAddressClaimed)
                  {
                     var merge = (from x in (from x in clients where x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939 select x).ToList() where x.J1939Config.ControllerApplicationId == client.J1939Config.ControllerApplicationId select x).Count() > 1;

                     if (!merge)
                     {
                        // IE
                        // 1. Client isn't a member of a combined address
                        // 2. Client owns the address

                        j1939Stack.ChangeCABus(client.J1939Config.ControllerApplicationId, c.SelectedCANBus);
                     }

                     changeClient = client;
                  }
               }
            }

            if (changeClient != null)
            {
               // Depending on what the stack now manages on the new bus, ProtectJ1939Address
               // either finds that address there and forces a claim, or adds a controller
               // application for it.
               ProtectJ1939Address(changeClient.ClientId, changeClient.J1939Config.SourceAddress, changeClient.J1939Config.J1939NameField);
            }
         }
      }

      /// <summary>
      /// Makes the client hold sourceAddress on its selected bus. If the stack already manages that
      /// address on that bus, the client joins that controller application and a claim is forced;
      /// otherwise a new one is added for the address and NAME. Either way the client's address,
      /// NAME and claimed flag are recorded. Returns 0, 0x88 for another protocol and 0x81 for an
      /// unknown id.
      /// </summary>
      public Int16 ProtectJ1939Address(Int16 clientId, byte sourceAddress, J939Types.J1939Name name)
      {
         Int16 retVal = -1;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
            {
               var existingAddress = j1939Stack.ManagedSourceAddressesList().Where(x => x.SourceAddress == sourceAddress && x.Bus == client.XapiConnection.SelectedCANBus).FirstOrDefault();

               if (existingAddress == null)
               {
                  if (client.J1939Config.IsAddressClaimed)
                  {
                     lock (clients)
                     {
                        // Counts J1939 clients holding this client's current address, itself
                        // included, so one or fewer means no other client depends on the current
                        // claim before it is voided.
                        if (clients.Where(x => x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939).Where(y => y.J1939Config.SourceAddress == client.J1939Config.SourceAddress).Count() <= 1)
                        {
                           // Since we are not changing our CA (we're staying the same address), we can simply void the address, and re-claim it
                           var caObject = j1939Stack.GetControllerApplication(client.J1939Config.ControllerApplicationId);
                           if (caObject != null)
                              caObject.VoidAddressClaim();
                        }
                     }
                  }

                  client.J1939Config.ControllerApplicationId = j1939Stack.AddControllerApplication(sourceAddress, name, client.XapiConnection.SelectedCANBus);

                  // Assigning SourceAddress also writes it into XapiConnection.Legacy.J1939 and
                  // marks the legacy claim there.
                  client.J1939Config.SourceAddress = sourceAddress;
                  client.J1939Config.IsAddressClaimed = true;
                  client.J1939Config.J1939NameField = name;

                  retVal = 0;
               }
               else
               {
                  // Joining: the client takes the existing controller application's id, so
                  // RemoveClient and ReleaseJ1939Address leave it in place while another client
                  // still shares it. The name is recorded on the client but not given to the stack
                  // on this path.
                  client.J1939Config.ControllerApplicationId = j1939Stack.ControllerApplicationIdFromSourceAddress(sourceAddress, client.XapiConnection.SelectedCANBus);

                  client.J1939Config.SourceAddress = sourceAddress;
                  client.J1939Config.IsAddressClaimed = true;
                  client.J1939Config.J1939NameField = name;

                  j1939Stack.ForceStackAddressClaim(client.J1939Config.ControllerApplicationId);

                  retVal = 0;
               }
            }
            else
               retVal = 0x88;
         }
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Removes the client's CA (unless another client shares it) only when sourceAddress is the
      /// one it holds, and returns 0xE3 otherwise. The client's own claim fields are left as they are.
      /// </summary>
      public Int16 ReleaseJ1939Address(Int16 clientId, byte sourceAddress)
      {
         Int16 retVal = -1;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
            {
               if (client.J1939Config.SourceAddress == sourceAddress)
               {
                  // The CA is removed only when no other client shares it.
                  if (!clients.Any(x => x != client && x.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939 && x.J1939Config.ControllerApplicationId == client.J1939Config.ControllerApplicationId))
                     j1939Stack.RemoveControllerApplication(client.J1939Config.ControllerApplicationId);
                  retVal = 0;
               }
               else
                  retVal = 0xE3;
            }
            else
               retVal = 0x88;
         }
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Drops the client's filters and lets all its traffic through; see ClearFilters.
      /// </summary>
      public Int16 SetAllFiltersToPass(Int16 clientId)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.ClearFilters();
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Blocks all delivery but keeps the filter list, so a later Set*Filtering call turns
      /// filtering back on with the earlier filters still in force.
      /// </summary>
      public Int16 SetAllFiltersToDiscard(Int16 clientId)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.FilterBlock();
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// When false, QueueMessage drops everything for this client before any filtering or
      /// counting.
      /// </summary>
      public Int16 SetMessageReceiveState(Int16 clientId, bool receiveEnabled)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.ReceiveEnabled = receiveEnabled;
         else
            retVal = 0x81;

         return retVal;
      }

      public Int16 ConfigureEcho(Int16 clientId, bool echoMode)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.EchoMode = echoMode;
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Adds a filter and switches the client to active filtering. Filters accumulate, and whether
      /// a match admits or rejects a message depends on the pass mode from SetFilterMode, Inclusive
      /// by default.
      /// </summary>
      public Int16 SetJ1939Filtering(Int16 clientId, RP1210Params.J1939Filter filter)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939)
            {
               client.J1939Config.Filters.Add(filter);
               client.J1939Config.FilterMode = RP1210Client.ProtocolFilterMode.FilterActive;
            }
            else
               retVal = 0x88;
         }
         else
            retVal = 0x81;

         return retVal;
      }

      /// <summary>
      /// Adds a mask and header filter for one frame type; see CANFilter.TestIdentifier for the
      /// match rule.
      /// </summary>
      public Int16 SetCANFiltering(Int16 clientId, CAN.CANFrameType type, uint mask, uint header)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN)
            {
               client.CANConfig.Filters.Add(new RP1210Client.CANFilter { FrameType = type, Mask = mask, Header = header });
               client.CANConfig.FilterMode = RP1210Client.ProtocolFilterMode.FilterActive;
            }
            else
               retVal = 0x88;
         }
         else
            retVal = 0x81;

         return retVal;
      }
      /// <summary>
      /// Adds a filter that matches J1708 messages whose MessageIdentifier equals mid.
      /// </summary>
      public Int16 SetJ1708Filtering(Int16 clientId, byte mid)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
         {
            if (client.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1708)
            {
               client.J1708Config.Filters.Add(new RP1210Client.J1708Filter { MessageIdentifier = mid });
               client.J1708Config.FilterMode = RP1210Client.ProtocolFilterMode.FilterActive;
            }
            else
               retVal = 0x88;
         }
         else
            retVal = 0x81;

         return retVal;
      }
      /// <summary>
      /// Chooses whether active filters admit their matches (Inclusive) or reject them (Exclusive);
      /// QueueMessage consults it only in FilterActive mode.
      /// </summary>
      public Int16 SetFilterMode(Int16 clientId, RP1210Params.ProtocolFilterType filterType)
      {
         Int16 retVal = 0;

         var client = GetClient(clientId, 1 * 1000);

         if (client != null)
            client.SetFilterPassMode(filterType);
         else
            retVal = 0x81;

         return retVal;
      }
      #endregion
      #region Status functions
      /// <summary>
      /// Builds a status snapshot from hardware presence, client counts and whether the J1939 and
      /// CAN handlers ran within the last 1000 ms. Example: with the last CAN frame stamped at 5000
      /// ms, CANTrafficDetected is true at 5800 ms and false at 6200 ms. J1708 clients count only
      /// toward NumClients.
      /// </summary>
      public Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared.RP1210Parameters.APIStatus GetStatus()
      {
         RP1210Params.APIStatus retVal = new RP1210Params.APIStatus();

         var currentTime = Std.PTime.GetMillis();

         retVal.HardwareLocated = IsHardwareConnected();
         retVal.NumClients = clients.Count;
         retVal.NumJ1939Clients = clients.Where(c => c.ConnectionProtocol == RP1210Params.ConnectionProtocol.J1939).ToList().Count;
         retVal.J1939LinkActive = retVal.NumJ1939Clients > 0;
         retVal.J1939TrafficDetected = (currentTime - lastJ1939ReceiveTime <= 1 * 1000); // J1939 was heard in the last 1 second
         retVal.NumCANClients = clients.Where(c => c.ConnectionProtocol == RP1210Params.ConnectionProtocol.CAN).ToList().Count;
         retVal.CANLinkActive = retVal.NumCANClients > 0;
         retVal.CANTrafficDetected = (currentTime - lastCANReceiveTime <= 1 * 1000); // CAN was heard in the last 1 second

         return retVal;
      }
      #endregion

      #region Helper functions
      /// <summary>
      /// Later AcceptCANMessage and AcceptJ1708Message calls wait; calls already past their WaitOne
      /// carry on.
      /// </summary>
      private void SuspendProcessing()
      {
         processingSemaphore.Reset();
      }

      private void ResumeProcessing()
      {
         processingSemaphore.Set();
      }
      #endregion
      #endregion
      #endregion

      #region Helper classes
      /// <summary>
      /// Per-client state: protocol, receive mode, filter configuration and, in Poll mode, bounded
      /// message queues. Only the configuration object of the client's own protocol is created, so
      /// the other two of J1939Config, CANConfig and J1708Config stay null and callers check
      /// ConnectionProtocol before touching them.
      /// </summary>
      private class RP1210Client
      {
         #region Private members
         private Queue.FixedSizeQueue<J939Types.J1939Message> j1939Messages;
         private Queue.FixedSizeQueue<CAN.CANFrame> canMessages;
         private Queue.FixedSizeQueue<J708Types.J1708Message> j1708Messages;

         /// <summary>
         /// In Event mode QueueMessage calls this on the delivering thread instead of queueing.
         /// </summary>
         private CallbackObject callbackObject;
         private RP1210Params.ReceiveMode receiveMode;

         /// <summary>
         /// Set when an event callback throws and never cleared; ZombieSweeper removes clients with
         /// it set.
         /// </summary>
         private bool remoteClientDisconnected;

         private XAPI.XAPIConnectionInfo xapiConnection;
         #endregion
         #region Public members
         #region Public Properties
         public Int16 ClientId { get; set; }
         public RP1210Params.ConnectionProtocol ConnectionProtocol { get; set; }

         public bool BlockOnRead { get; set; }
         public bool EchoMode { get; set; }
         public bool ReceiveEnabled { get; set; }

         public bool RemoteClientDisconnected { get { return remoteClientDisconnected; } }
         public XAPI.XAPIConnectionInfo XapiConnection { get { return xapiConnection; } }

         /// <summary>
         /// Claim and filter state of a J1939 client; ControllerApplicationId stays -1 until
         /// ProtectJ1939Address assigns one from the stack.
         /// </summary>
         public class J1939ConfigParameters
         {
            public bool PacketiseLongMessages { get; set; }
            public ProtocolFilterMode FilterMode { get; set; }
            public RP1210Params.ProtocolFilterType FilterPassMode { get; set; }
            public List<RP1210Params.J1939Filter> Filters { get; set; }
            public Int32 ControllerApplicationId { get; set; }
            public XAPI.XAPIConnectionInfo XapiConnection { get; set; }
            public bool IsAddressClaimed { get; set; }
            public J939Types.J1939Name J1939NameField { get; set; }

            public J1939ConfigParameters(XAPI.XAPIConnectionInfo xapiConnection)
            {
               Filters = new List<RP1210Params.J1939Filter>();
               ControllerApplicationId = -1;
               XapiConnection = xapiConnection;
            }

            private byte sourceAddress;
            /// <summary>
            /// Every assignment mirrors the address into the connection's legacy J1939 info and
            /// marks it claimed there as well.
            /// </summary>
            public byte SourceAddress
            {
               get
               {
                  return sourceAddress;
               }

               set
               {
                  sourceAddress = value;
                  XapiConnection.Legacy.J1939.SourceAddress = sourceAddress;
                  XapiConnection.Legacy.J1939.IsAddressClaimed = true;
               }
            }
         }

         public class CANFilter
         {
            public uint Mask { get; set; }
            public uint Header { get; set; }

            public CAN.CANFrameType FrameType { get; set; }

            /// <summary>
            /// Matches only frames of the filter's own type, then compares the extended or standard
            /// identifier, masked by Mask, with Header. Example: standard type, Mask 0x7F0 and
            /// Header 0x120 match id 0x123, since 0x123 &amp; 0x7F0 = 0x120, but not 0x133. Header
            /// itself is not masked, so a header with a bit set outside the mask never matches.
            /// </summary>
            public bool TestIdentifier(ref CAN.CANFrame cf)
            {
               bool retVal = false;

               if (cf.FrameType == FrameType)
                  retVal = (((FrameType == CAN.CANFrameType.Extended) ? cf.ExtendedIdentifier() : cf.StandardIdentifier()) & Mask) == Header;

               return retVal;
            }
         }

         public class CANConfigParameters
         {
            public ProtocolFilterMode FilterMode { get; set; }
            public RP1210Params.ProtocolFilterType FilterPassMode { get; set; }
            public List<CANFilter> Filters { get; set; }
            public XAPI.XAPIConnectionInfo XapiConnection { get; set; }

            public CANConfigParameters(XAPI.XAPIConnectionInfo xapiConnection)
            {
               Filters = new List<CANFilter>();
               XapiConnection = xapiConnection;
            }
         }

         public class J1708Filter
         {
            public byte MessageIdentifier { get; set; }

            public bool TestIdentifier(ref J708Types.J1708Message msg)
            {
               return this.MessageIdentifier == msg.MessageIdentifier;
            }
         }

         public class J1708ConfigParameters
         {
            public ProtocolFilterMode FilterMode { get; set; }
            public RP1210Params.ProtocolFilterType FilterPassMode { get; set; }
            public List<J1708Filter> Filters { get; set; }
            public XAPI.XAPIConnectionInfo XapiConnection { get; set; }

            public J1708ConfigParameters(XAPI.XAPIConnectionInfo xapiConnection)
            {
               Filters = new List<J1708Filter>();
               XapiConnection = xapiConnection;
            }
         }

         public J1939ConfigParameters J1939Config { get; set; }
         public CANConfigParameters CANConfig { get; set; }
         public J1708ConfigParameters J1708Config { get; set; }
         #endregion

         #region Public types
         /// <summary>
         /// AllowAll delivers everything, DenyAll nothing, and FilterActive applies the filter list
         /// under the pass mode.
         /// </summary>
         public enum ProtocolFilterMode { AllowAll, FilterActive, DenyAll }
         #endregion
         #endregion
         #region Constructor
         /// <summary>
         /// Poll-mode clients get three queues capped at queueSize, though QueueMessage and
         /// PopMessage use only the one for ConnectionProtocol; Event-mode clients get none.
         /// Filtering starts as DenyAll with Inclusive pass mode.
         /// </summary>
         public RP1210Client(Int16 clientId, XAPI.XAPIConnectionInfo xapiConnection, bool packetiseLongJ1939Messages, int queueSize, RP1210Params.ReceiveMode receiveMode, CallbackObject receiveCallback)
         {
            callbackObject = receiveCallback;
            this.receiveMode = receiveMode;
            remoteClientDisconnected = false;
            this.xapiConnection = xapiConnection;

            if (this.receiveMode == RP1210Params.ReceiveMode.Poll)
            {
               j1939Messages = new Queue.FixedSizeQueue<J939Types.J1939Message>();
               j1939Messages.MaxSize = queueSize;

               canMessages = new Queue.FixedSizeQueue<CAN.CANFrame>();
               canMessages.MaxSize = queueSize;

               j1708Messages = new Queue.FixedSizeQueue<J708Types.J1708Message>();
               j1708Messages.MaxSize = queueSize;
            }

            ClientId = clientId;
            BlockOnRead = false;
            // Fixed at creation from the legacy protocol; every switch in this class decides by it
            // which queue and configuration object apply.
            ConnectionProtocol = this.xapiConnection.Legacy.Protocol;
            EchoMode = false;
            ReceiveEnabled = true;

            switch (this.xapiConnection.Legacy.Protocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  J1939Config = new J1939ConfigParameters(this.xapiConnection);
                  J1939Config.PacketiseLongMessages = packetiseLongJ1939Messages;
                  J1939Config.FilterMode = ProtocolFilterMode.DenyAll;
                  J1939Config.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               case RP1210Params.ConnectionProtocol.CAN:
                  CANConfig = new CANConfigParameters(this.xapiConnection);
                  CANConfig.FilterMode = ProtocolFilterMode.DenyAll;
                  CANConfig.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               case RP1210Params.ConnectionProtocol.J1708:
                  J1708Config = new J1708ConfigParameters(this.xapiConnection);
                  J1708Config.FilterMode = ProtocolFilterMode.DenyAll;
                  J1708Config.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               default:
                  break;
            }
         }
         #endregion

         #region Public methods
         /// <summary>
         /// Returns the next queued message of the client's protocol, or null in Event mode or for
         /// a client with no protocol.
         /// </summary>
         public object PopMessage()
         {
            object retVal = null;

            if (receiveMode == RP1210Params.ReceiveMode.Poll)
            {
               switch (ConnectionProtocol)
               {
                  case RP1210Params.ConnectionProtocol.J1939:
                     retVal = j1939Messages.Dequeue();
                     break;
                  case RP1210Params.ConnectionProtocol.CAN:
                     retVal = canMessages.Dequeue();
                     break;
                  case RP1210Params.ConnectionProtocol.J1708:
                     retVal = j1708Messages.Dequeue();
                     break;
                  default:
                     break;
               }
            }

            return retVal;
         }

         public void DumpBuffers()
         {
            if (receiveMode == RP1210Params.ReceiveMode.Poll)
            {
               switch (ConnectionProtocol)
               {
                  case RP1210Params.ConnectionProtocol.J1939:
                     j1939Messages.Clear();
                     break;
                  case RP1210Params.ConnectionProtocol.CAN:
                     canMessages.Clear();
                     break;
                  case RP1210Params.ConnectionProtocol.J1708:
                     j1708Messages.Clear();
                     break;
                  default:
                     break;
               }
            }
         }

         /// <summary>
         /// Applies ReceiveEnabled and the protocol's filter mode to one incoming object, then
         /// counts it in the connection's MessagesReceived and either enqueues it (Poll) or hands
         /// it to the callback (Event). A callback exception marks the client disconnected instead
         /// of reaching the caller, so the server's loop goes on to the remaining clients.
         /// </summary>
         public void QueueMessage(Object obj)
         {
            if (ReceiveEnabled == false)
               return;

            switch (ConnectionProtocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  {
                     var msg = obj as J939Types.J1939Message;

                     // The same message object is handed to every matching client, so this flag
                     // set on a long message is seen by all of them.
                     if (msg.IsLongMessage)
                        msg.IsDestAddrPersistent = true;

                     switch (J1939Config.FilterMode)
                     {
                        // DenyAll drops the message without counting it.
                        case ProtocolFilterMode.DenyAll:
                           break;
                        case ProtocolFilterMode.AllowAll:
                           xapiConnection.Legacy.J1939.MessagesReceived++;

                           switch (receiveMode)
                           {
                              case RP1210Params.ReceiveMode.Poll:
                                 j1939Messages.Enqueue(msg);
                                 break;
                              case RP1210Params.ReceiveMode.Event:
                                 try
                                 {
                                    callbackObject.ReceiveJ1939Message(msg, ClientId);
                                 }
                                 catch (System.ServiceModel.CommunicationObjectAbortedException)
                                 {
                                    remoteClientDisconnected = true;
                                 }
                                 catch (Exception)
                                 {
                                    remoteClientDisconnected = true;
                                 }
                                 break;
                              default:
                                 break;
                           }
                           break;
                        case ProtocolFilterMode.FilterActive:
                           {
                              switch (J1939Config.FilterPassMode)
                              {
                                 case RP1210Params.ProtocolFilterType.Inclusive:
                                    {
                                       // Filters are tried in order and the message is delivered
                                       // once, on the first filter whose enabled fields all match;
                                       // a filter with no enabled fields matches anything.
                                       // Example: a filter with only PGN enabled and set to 1000
                                       // passes a PGN 1000 message from any source or priority.
                                       foreach (var filter in J1939Config.Filters)
                                       {
                                          bool filterTest = true;

                                          foreach (var x in from x in filter.FilterModes where x.Value select x)
                                          {
                                             switch (x.Key)
                                             {
                                                case RP1210Params.J1939Filter.FilterIndex.PGN:
                                                   filterTest &= (filter.PGN == msg.PGN);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.Priority:
                                                   filterTest &= (filter.Priority == msg.Priority);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.SourceAddress:
                                                   filterTest &= (filter.SourceAddress == msg.SourceAddress);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.DestinationAddress:
                                                   filterTest &= (filter.DestinationAddress == msg.DestinationAddress);
                                                   break;
                                                default:
                                                   break;
                                             }
                                          }

                                          if (filterTest)
                                          {
                                             xapiConnection.Legacy.J1939.MessagesReceived++;

                                             switch (receiveMode)
                                             {
                                                case RP1210Params.ReceiveMode.Poll:
                                                   j1939Messages.Enqueue(msg);
                                                   break;
                                                case RP1210Params.ReceiveMode.Event:
                                                   try
                                                   {
                                                      callbackObject.ReceiveJ1939Message(msg, ClientId);
                                                   }
                                                   catch (System.ServiceModel.CommunicationObjectAbortedException)
                                                   {
                           remoteClientDisconnected = true;
                                                   }
                                                   catch (Exception)
                                                   {
                           remoteClientDisconnected = true;
                                                   }
                                                   break;
                                                default:
                                                   break;
                                             }
                                             // Leaves the filter loop, so a message matching
                                             // several filters is delivered only once.
                                             break;
                                          }
                                       }
                                    }
                                    break;
                                 case RP1210Params.ProtocolFilterType.Exclusive:
                                    {
                                       // Delivers only if no filter matches all of its enabled fields,
                                       // as for CAN and J1708.
                                       bool hasDenyFilter = false;
                                       // Example: with one filter enabling only SourceAddress
                                       // 0x00, messages from 0x00 are dropped and all others
                                       // delivered.
                                       foreach (var filter in J1939Config.Filters)
                                       {
                                          bool filterTest = true;

                                          foreach (var x in from x in filter.FilterModes where x.Value select x)
                                          {
                                             switch (x.Key)
                                             {
                                                case RP1210Params.J1939Filter.FilterIndex.PGN:
                                                   filterTest &= (filter.PGN == msg.PGN);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.Priority:
                                                   filterTest &= (filter.Priority == msg.Priority);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.SourceAddress:
                                                   filterTest &= (filter.SourceAddress == msg.SourceAddress);
                                                   break;
                                                case RP1210Params.J1939Filter.FilterIndex.DestinationAddress:
                                                   filterTest &= (filter.DestinationAddress == msg.DestinationAddress);
                                                   break;
                                                default:
                                                   break;
                                             }
                                          }

                                          if (filterTest)
                                          {
                                             hasDenyFilter = true;
                                             break;
                                          }
                                       }

                                       if (hasDenyFilter == false)
                                       {
                                          xapiConnection.Legacy.J1939.MessagesReceived++;

                                          switch (receiveMode)
                                          {
                                             case RP1210Params.ReceiveMode.Poll:
                                                j1939Messages.Enqueue(msg);
                                                break;
                                             case RP1210Params.ReceiveMode.Event:
                                                try
                                                {
                                                   callbackObject.ReceiveJ1939Message(msg, ClientId);
                                                }
                                                catch (System.ServiceModel.CommunicationObjectAbortedException)
                                                {
                           remoteClientDisconnected = true;
                                                }
                                                catch (Exception)
                                                {
                           remoteClientDisconnected = true;
                                                }
                                                break;
                                             default:
                                                break;
                                          }
                                       }
                                    }
                                    break;
                              }
                           }
                           break;
                     }
                  }
                  break;
               case RP1210Params.ConnectionProtocol.CAN:
                  {
                     var frame = obj as CAN.CANFrame;

                     switch (CANConfig.FilterMode)
                     {
                        case ProtocolFilterMode.DenyAll:
                           break;
                        case ProtocolFilterMode.AllowAll:
                           xapiConnection.Legacy.CAN.MessagesReceived++;
                           switch (receiveMode)
                           {
                              case RP1210Params.ReceiveMode.Poll:
                                 canMessages.Enqueue(frame);
                                 break;
                              case RP1210Params.ReceiveMode.Event:
                                 try
                                 {
                                    callbackObject.ReceiveCANMessage(frame, ClientId);
                                 }
                                 catch (System.ServiceModel.CommunicationObjectAbortedException)
                                 {
                           remoteClientDisconnected = true;
                                 }
                                 catch (Exception)
                                 {
                           remoteClientDisconnected = true;
                                 }
                                 break;
                              default:
                                 break;
                           }
                           break;
                        case ProtocolFilterMode.FilterActive:
                           switch (CANConfig.FilterPassMode)
                           {
                              case RP1210Params.ProtocolFilterType.Inclusive:
                                 // Delivered when any filter matches; under Exclusive below, only
                                 // when none does.
                                 bool hasPassFilter = false;
                                 foreach (var filter in CANConfig.Filters)
                                 {
                                    if (filter.TestIdentifier(ref frame))
                                    {
                                       hasPassFilter = true;
                                       break;
                                    }
                                 }

                                 if (hasPassFilter)
                                 {
                                    xapiConnection.Legacy.CAN.MessagesReceived++;
                                    switch (receiveMode)
                                    {
                                       case RP1210Params.ReceiveMode.Poll:
                                          canMessages.Enqueue(frame);
                                          break;
                                       case RP1210Params.ReceiveMode.Event:
                                          try
                                          {
                                             callbackObject.ReceiveCANMessage(frame, ClientId);
                                          }
                                          catch (System.ServiceModel.CommunicationObjectAbortedException)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          catch (Exception)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          break;
                                       default:
                                          break;
                                    }
                                 }
                                 break;
                              case RP1210Params.ProtocolFilterType.Exclusive:
                                 bool hasDenyFilter = false;
                                 foreach (var filter in CANConfig.Filters)
                                 {
                                    if (filter.TestIdentifier(ref frame))
                                    {
                                       hasDenyFilter = true;
                                       break;
                                    }
                                 }

                                 if (!hasDenyFilter)
                                 {
                                    xapiConnection.Legacy.CAN.MessagesReceived++;
                                    switch (receiveMode)
                                    {
                                       case RP1210Params.ReceiveMode.Poll:
                                          canMessages.Enqueue(frame);
                                          break;
                                       case RP1210Params.ReceiveMode.Event:
                                          try
                                          {
                                             callbackObject.ReceiveCANMessage(frame, ClientId);
                                          }
                                          catch (System.ServiceModel.CommunicationObjectAbortedException)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          catch (Exception)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          break;
                                       default:
                                          break;
                                    }
                                 }
                                 break;
                              default:
                                 break;
                           }
                           break;
                        default:
                           break;
                     }
                  }
                  break;
               case RP1210Params.ConnectionProtocol.J1708:
                  // Objects of any other type are ignored for a J1708 client.
                  if (obj is J708Types.J1708Message)
                  {
                     var msg = obj as J708Types.J1708Message;

                     switch (J1708Config.FilterMode)
                     {
                        case ProtocolFilterMode.DenyAll:
                           break;
                        case ProtocolFilterMode.AllowAll:
                           xapiConnection.Legacy.J1708.MessagesReceived++;
                           switch (receiveMode)
                           {
                              case RP1210Params.ReceiveMode.Poll:
                                 j1708Messages.Enqueue(msg);
                                 break;
                              case RP1210Params.ReceiveMode.Event:
                                 try
                                 {
                                    callbackObject.ReceiveJ1708Message(msg, ClientId);
                                 }
                                 catch (System.ServiceModel.CommunicationObjectAbortedException)
                                 {
                           remoteClientDisconnected = true;
                                 }
                                 catch (Exception)
                                 {
                           remoteClientDisconnected = true;
                                 }
                                 break;
                              default:
                                 break;
                           }
                           break;
                        case ProtocolFilterMode.FilterActive:
                           switch (J1708Config.FilterPassMode)
                           {
                              case RP1210Params.ProtocolFilterType.Inclusive:
                                 bool hasPassFilter = false;
                                 foreach (var filter in J1708Config.Filters)
                                 {
                                    if (filter.TestIdentifier(ref msg))
                                    {
                                       hasPassFilter = true;
                                       break;
                                    }
                                 }

                                 if (hasPassFilter)
                                 {
                                    xapiConnection.Legacy.J1708.MessagesReceived++;
                                    switch (receiveMode)
                                    {
                                       case RP1210Params.ReceiveMode.Poll:
                                          j1708Messages.Enqueue(msg);
                                          break;
                                       case RP1210Params.ReceiveMode.Event:
                                          try
                                          {
                                             callbackObject.ReceiveJ1708Message(msg, ClientId);
                                          }
                                          catch (System.ServiceModel.CommunicationObjectAbortedException)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          catch (Exception)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          break;
                                       default:
                                          break;
                                    }
                                 }
                                 break;
                              case RP1210Params.ProtocolFilterType.Exclusive:
                                 bool hasDenyFilter = false;
                                 foreach (var filter in J1708Config.Filters)
                                 {
                                    if (filter.TestIdentifier(ref msg))
                                    {
                                       hasDenyFilter = true;
                                       break;
                                    }
                                 }

                                 if (!hasDenyFilter)
                                 {
                                    xapiConnection.Legacy.J1708.MessagesReceived++;
                                    switch (receiveMode)
                                    {
                                       case RP1210Params.ReceiveMode.Poll:
                                          j1708Messages.Enqueue(msg);
                                          break;
                                       case RP1210Params.ReceiveMode.Event:
                                          try
                                          {
                                             callbackObject.ReceiveJ1708Message(msg, ClientId);
                                          }
                                          catch (System.ServiceModel.CommunicationObjectAbortedException)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          catch (Exception)
                                          {
                           remoteClientDisconnected = true;
                                          }
                                          break;
                                       default:
                                          break;
                                    }
                                 }
                                 break;
                              default:
                                 break;
                           }
                           break;
                        default:
                           break;
                     }
                  }
                  break;
               default:
                  break;
            }
         }

         /// <summary>
         /// Pass-all: drops every filter and resets pass mode to Inclusive, so filters added later
         /// start from an empty list.
         /// </summary>
         public void ClearFilters()
         {
            switch (ConnectionProtocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  J1939Config.Filters.Clear();
                  J1939Config.FilterMode = ProtocolFilterMode.AllowAll;
                  J1939Config.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               case RP1210Params.ConnectionProtocol.CAN:
                  CANConfig.Filters.Clear();
                  CANConfig.FilterMode = ProtocolFilterMode.AllowAll;
                  CANConfig.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               case RP1210Params.ConnectionProtocol.J1708:
                  J1708Config.Filters.Clear();
                  J1708Config.FilterMode = ProtocolFilterMode.AllowAll;
                  J1708Config.FilterPassMode = RP1210Params.ProtocolFilterType.Inclusive;
                  break;
               default:
                  break;
            }
         }

         /// <summary>
         /// Only the mode changes; filters and pass mode remain for the next switch to
         /// FilterActive.
         /// </summary>
         public void FilterBlock()
         {
            switch (ConnectionProtocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  J1939Config.FilterMode = ProtocolFilterMode.DenyAll;
                  break;
               case RP1210Params.ConnectionProtocol.CAN:
                  CANConfig.FilterMode = ProtocolFilterMode.DenyAll;
                  break;
               case RP1210Params.ConnectionProtocol.J1708:
                  J1708Config.FilterMode = ProtocolFilterMode.DenyAll;
                  break;
               default:
                  break;
            }
         }

         /// <summary>
         /// Stored for the client's own protocol; with no protocol nothing changes.
         /// </summary>
         public void SetFilterPassMode(RP1210Params.ProtocolFilterType mode)
         {
            switch (ConnectionProtocol)
            {
               case RP1210Params.ConnectionProtocol.J1939:
                  J1939Config.FilterPassMode = mode;
                  break;
               case RP1210Params.ConnectionProtocol.CAN:
                  CANConfig.FilterPassMode = mode;
                  break;
               case RP1210Params.ConnectionProtocol.J1708:
                  J1708Config.FilterPassMode = mode;
                  break;
               default:
                  break;
            }
         }
         #endregion
      }
      #endregion

      #region Helper classes
      /// <summary>
      /// Event-mode delivery target: QueueMessage calls the delegate for the client's protocol with
      /// the message and client id, and a throw marks the client disconnected.
      /// </summary>
      public class CallbackObject
      {
         public Msg939Fn.ReceiveJ1939MessageWithIdDelegate ReceiveJ1939Message;
         public CAN.CANFrameFunctions.ReceiveCANFrameWithIdDelegate ReceiveCANMessage;
         public J708Types.J1708MessageXferWithIdDelegate ReceiveJ1708Message;
      }
      #endregion

      #region Public types
      public delegate void SendCANFrameDelegate(CAN.CANFrame cf);

      /// <summary>
      /// One pending repost: the message, its bus, the sending client (null for CAN) and the
      /// connection time when queued. MessageReposter builds new ones with timestamp 0 and then
      /// sets the queued timestamp.
      /// </summary>
      private class GenericRepostObject
      {
         public object Msg;
         public Std.Types.TargetCANBus Bus;
         public RP1210Client Client;
         public ulong Timestamp;

         public GenericRepostObject(ulong timestamp)
         {
            this.Client = null;
            this.Msg = null;
            this.Timestamp = timestamp;
         }
      }

      /// <summary>
      /// Per-protocol delivery switch held in protocolSubscriptions.
      /// </summary>
      private enum DataSubscriptionState { Enabled = 0, Disabled = 1 }
      #endregion
   }
}
