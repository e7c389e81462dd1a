/*
 * Keeps a game client in a UDP multicast group: it joins the group on a reusable socket, tracks
 * members in Presence and chat lines in Messages, and sends chat, presence, leave, ping and
 * file-transfer packets. Every incoming packet and most outgoing ones are borrowed from one fixed
 * PacketPool and must go back to it once sent or processed. Two receives stay posted; each
 * completion posts the next one, then hands the datagram to packet processors tried from the most
 * recently added backwards until one returns true. After JoinGroup, the client gives presence
 * answers 3.3 seconds and then takes one more than the highest member ID seen. Presence changes
 * under SyncRoot, and Messages is changed only through Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CyviTia.Util.Threading;
using Microsoft.Xna.Framework;
using System.Collections.ObjectModel;

namespace CyviTia.Phone.Net
{
    public sealed class MulticastClient
    {
        /// <summary>
        /// A group address inside 224–239, so it passes ValidateIP.
        /// </summary>
        public const string GROUP_ADDRESS = "224.64.32.8";
        public const int GROUP_PORT       = 56982;
        private const string MulticastIPPattern = @"^\b(\d{3}).(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b";

        /// <summary>
        /// Raised through FireDownloadCreated with the new download and the member sending it.
        /// </summary>
        public event Action<Download, GroupMember> DownloadCreated;

        /// <summary>
        /// Raised with the SocketException when creating, binding or joining the socket fails;
        /// InitializeClient then returns before setting Ready, posting receives or running its
        /// follow-up action.
        /// </summary>
        public event Action<Exception> InitializationFailed;
        /// <summary>
        /// Shared by sends and receives; each borrowed packet must be returned, because the pool
        /// holds a fixed 1024 packets and does not grow.
        /// </summary>
        private PacketPool<IMulticastPacket>    pool;
        /// <summary>
        /// Carries true when this client's own RegisterMember comes back from the group, and false
        /// when LeaveGroup finishes.
        /// </summary>
        public event Action<MulticastClient, bool> GroupMembershipChanged;
        private Upload                          fileUpload;

        /// <summary>
        /// Volatile because callbacks on other threads read it; while it is false, Send drops
        /// packets and Receive posts nothing, which ends the receive loop.
        /// </summary>
        private volatile bool ready;
        /// <summary>
        /// These delegates are built once in the constructor, so each BeginSendTo, BeginReceiveFrom
        /// or queued receive reuses the same instance.
        /// </summary>
        private WaitCallback receiveAsync;
        private AsyncCallback sendTo;
        private AsyncCallback receiveFrom;
        public bool Ready
        {
            get
            {
                return this.ready;
            }
            internal set
            {
                this.ready = value;
            }
        }

        private bool inClub;
        /// <summary>
        /// Round trips of the current ping test, keyed by TransferID 1 to 128; ProcessPing updates
        /// the entries under spinlock.
        /// </summary>
        private Dictionary<ushort, RoundTrip> pings;
        public bool InClub
        {
            get
            {
                return this.inClub;
            }
            private set
            {
                this.inClub = value;
            }
        }

        /// <summary>
        /// Both counters at zero means no ping test is running; PingTest starts only then, and
        /// FinishTest sets both back to zero.
        /// </summary>
        private int                             sentPings;
        private int                             receivedPings;
        /// <summary>
        /// Set once all pings are sent; FinishTest ignores ticks until then and clears it when it
        /// writes the results.
        /// </summary>
        private bool                            testReadyToEnd;
        /// <summary>
        /// Time of the last ping sent or of the last first-time response; FinishTest gives up 8
        /// seconds after it.
        /// </summary>
        private DateTime                        lastPingPacket;
        /// <summary>
        /// Ticks every second once started and calls FinishTest, which decides whether the test is
        /// over.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer    pingTestTimer;
/// <summary>
/// Set by LeaveGroup before its final send and cleared by SendToCallback, so LeaveGroup can wait
/// for that send's completion callback.
/// </summary>
private volatile bool                           waitingToLeave;
        /// <summary>
        /// Guards the pings entries and receivedPings while concurrent receive callbacks run
        /// ProcessPing.
        /// </summary>
        private CyviTia.Util.Threading.SpinLock spinlock;
        /// <summary>
        /// Address the socket binds to; it is set to IPAddress.Any on the group port only while
        /// still null, so a value from SetLocalEndpoint or an earlier join is kept. It also seeds
        /// the sender endpoint of each receive.
        /// </summary>
        private IPEndPoint                      localEndpoint;
        private IPAddress                       multicastIP;
        private System.Windows.Threading.DispatcherTimer timer;

        private ObservableCollection<Message>   messages;
        public ObservableCollection<Message> Messages
        {
            get
            {
                return this.messages;
            }
            private set
            {
                this.messages = value;
            }
        }
        private ObservableCollection<GroupMember> presence;
        public ObservableCollection<GroupMember> Presence
        {
            get
            {
                return this.presence;
            }
            private set
            {
                this.presence = value;
            }
        }
        
        /// <summary>
        /// Cast to byte, so 256 members would read as 0; presence responses send it as one byte.
        /// </summary>
        public byte                                MembersCount    { get { return (byte)this.Presence.Count; } }
        /// <summary>
        /// Tried from last to first; the first processor that returns true stops the search, so
        /// newer processors see each packet before older ones.
        /// </summary>
        private List<Func<IMulticastPacket, bool>> packetProcessors;

        /// <summary>
        /// 0 means not registered: no presence responses are sent, and PresenceTimer registers the
        /// client only while the ID is 0. RegisterClient assigns a value and LeaveGroup resets it
        /// to 0.
        /// </summary>
        private byte myID;
        public byte MyID
        {
            get
            {
                return this.myID;
            }
            private set
            {
                this.myID = value;
            }
        }

        /// <summary>
        /// RegisterClient may append a number to make the name unique among Presence names; the new
        /// value replaces the requested one.
        /// </summary>
        private string clientName;
        public string ClientName
        {
            get
            {
                return this.clientName;
            }
            set
            {
                this.clientName = value;
            }
        }
        /// <summary>
        /// Lock taken around changes to Presence and around ID assignment; GetMember itself does
        /// not take it.
        /// </summary>
        private object syncRoot;
        public object SyncRoot
        {
            get
            {
                return this.syncRoot;
            }
            private set
            {
                this.syncRoot = value;
            }
        }

        private Game game;
        public Game Game
        {
            get
            {
                return this.game;
            }
            private set
            {
                this.game = value;
            }
        }

        /// <summary>
        /// Number of copies sent for presence requests, registrations and leave notices, as UDP
        /// does not guarantee that any datagram arrives; fixed at 4 in the constructor.
        /// </summary>
        private byte repeatTimes;
        public byte RepeatTimes
        {
            get
            {
                return this.repeatTimes;
            }
            private set
            {
                this.repeatTimes = value;
            }
        }

        private Socket client;
        internal Socket Client
        {
            get
            {
                return this.client;
            }
            private set
            {
                this.client = value;
            }
        }

        /// <summary>
        /// Destination of every send; replaced on each InitializeClient.
        /// </summary>
        internal IPEndPoint multicastEndpoint { get; private set; }

        public MulticastClient(Game game)
        {
            // Calls Receive(false), so a queued receive does not log when the client is not Ready.
            this.receiveAsync = new WaitCallback(state => this.Receive(false));
            Game                 = game;
            ClientName           = "Player ";
            // The spin lock for ping bookkeeping waits 100 ticks, 0.01 ms, between attempts.
            this.spinlock        = new CyviTia.Util.Threading.SpinLock(100L);
            
            // 1024 packets of the largest packet size are created at once; each pending receive
            // holds one of them.
            this.pool            = new PacketPool<IMulticastPacket>(1024, RawPacket.MAX_PACKET_SIZE, size => new RawPacket(size));

            Presence             = new ObservableCollection<GroupMember>();
            Messages             = new ObservableCollection<Message>();

            // Capacity 1024 is more than the 128 pings a test sends.
            this.pings           = new Dictionary<ushort, RoundTrip>(1024);
            this.pingTestTimer   = new System.Windows.Threading.DispatcherTimer();
            this.pingTestTimer.Tick += pingTestTimer_Tick;
            this.pingTestTimer.Interval = TimeSpan.FromSeconds(1);

            this.timer           = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(3300)
            };
            // Not running yet; SendPresenceRequest starts it and PresenceTimer stops it on its
            // first tick.
            this.timer.Stop();
            this.timer.Tick += PresenceTimer;

            this.sendTo          = this.SendToCallback;
            this.receiveFrom     = this.ReceiveFromCallback;

            Ready                = false;
            InClub               = false;
            RepeatTimes          = 4;
            SyncRoot             = new object();

            // Order matters: because processors run from the end, ProcessPing is tried first, then
            // short packets, then long ones, and processors added later run before all three.
            this.packetProcessors = new List<Func<IMulticastPacket, bool>>();
            this.packetProcessors.Add(ProcessLongPackets);
            this.packetProcessors.Add(ProcessShortPackets);
            this.packetProcessors.Add(ProcessPing);
        }

        /// <summary>
        /// Ticks keep arriving after a test ends; FinishTest does nothing while testReadyToEnd is
        /// false.
        /// </summary>
        private void pingTestTimer_Tick(object sender, EventArgs e)
        {
            FinishTest();
        }

        public static bool ValidateIP(string IP)
        {
            var regex = new Regex(MulticastIPPattern);
            var match = regex.Match( IP );
            if( match.Success )
            {
                int value = Int32.Parse( match.Groups[1].Value );
                if( value >= 224 && value <= 239 )
                {
                    bool valid = true;
                    for( int i = 2; i < 5 && valid; i++ )
                    {
                        value = Int32.Parse( match.Groups[i].Value );
                        valid = ( value >= 0 && value <= 255 );
                    }
                    return valid;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops itself so it runs once per presence request; it registers only if no ID was
        /// assigned meanwhile, using the Presence gathered from responses.
        /// </summary>
        private void PresenceTimer(object sender, EventArgs e)
        {
            this.timer.Stop();
            if (MyID == 0)
            {
                RegisterClient();
            }
        }

        /// <summary>
        /// Only the address is compared: rejoining the same address on another port logs Already
        /// joined and keeps the old port. Any other group is left first, which resets ID, Presence
        /// and the socket before the new join.
        /// </summary>
        public void JoinGroup(string groupAddress, ushort port)
        {
            if (Ready)
            {
                if( multicastIP.ToString().Trim() == groupAddress.Trim() )
                {
                    Log("Already joined", "system");
                    return;
                }
                LeaveGroup();
            }
            // After joining, a presence request collects the current members before this client
            // picks an ID.
            InitializeClient(groupAddress, port, new Action(SendPresenceRequest));
        }

        /// <summary>
        /// Joins and registers at once without waiting for presence answers, so with an empty
        /// Presence the ID is 1. If already in a club, it logs the last byte of the group address,
        /// for example 8 for 224.64.32.8.
        /// </summary>
        private void CreateGamerClub(string groupAddress, ushort port)
        {
            if (InClub)
            {
                Log("You are member of club " + multicastEndpoint.Address.GetAddressBytes()[3], "system");
                return;
            }
            InitializeClient(groupAddress, port, new Action(RegisterClient));
        }

        private void InitializeClient(string groupAddress, ushort port, Action postInitialization)
        {
            // Rejected before any socket or endpoint is touched, so the previous state is left as
            // it was.
            if (!ValidateIP(groupAddress))
            {
                throw new ArgumentException("Invaid multicast IP", "groupAddress");
            }

            multicastIP       = IPAddress.Parse(groupAddress);
            multicastEndpoint = new IPEndPoint(multicastIP, port);
            if (localEndpoint == null)
            {
                localEndpoint    = new IPEndPoint(IPAddress.Any, port);
            }

            // A socket from an earlier join is disposed before a new one is made.
            if (Client != null)
            {
                Client.Dispose();
            }

            try
            {
                Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // ReuseAddress has to be set before Bind so that more than one socket can bind the
                // same port.
                Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                Client.Bind(localEndpoint);
                // TTL 1 keeps multicast datagrams on the local subnet, because routers do not
                // forward them.
                Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                // Joins the group; from here on, datagrams sent to the group arrive at the socket,
                // this client's own included, since multicast loopback is on by default.
                Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastIP));
            }
            catch (SocketException e)
            {
                // Ready stays as it was and postInitialization is skipped.
                if (this.InitializationFailed != null)
                {
                    this.InitializationFailed(e);
                }
                return;
            }
            // Ready must be true before Receive, which posts nothing otherwise. Two receives are
            // posted so one can take the next datagram while another's callback runs; each
            // callback posts one more, which keeps the count at two.
            Ready = true;
            Receive(false);
            Receive(false);
            // Runs on the calling thread once receives are pending, so answers to what it sends
            // can be received.
            postInitialization();
        }

        /// <summary>
        /// Used at the next InitializeClient; once it is set, the port passed to a join is used
        /// only for the group endpoint, not for binding.
        /// </summary>
        public void SetLocalEndpoint(IPEndPoint localEndpoint)
        {
            this.localEndpoint = localEndpoint;
        }

        /// <summary>
        /// Ready goes false first so Send refuses and the receive loop stops reposting; the leave
        /// notice then goes through SendUnrestricted, which skips that check.
        /// </summary>
        public void LeaveGroup()
        {
            if (!Ready || Client == null)
            {
                Log("You are not a member a group.", "system");
                return;
            }
            Ready = false;
            
            var leave = Borrow(PacketType.LeaveGroup);
            // The payload is the UTF-8 name after the header, and ContentSize is its byte count.
            leave.ContentSize = (ushort)Encoding.UTF8.GetBytes(ClientName, 0, ClientName.Length, leave.Data, RawPacket.HeaderLength);
            // Sent RepeatTimes times and then once more with waitingToLeave set, which makes 5
            // copies with RepeatTimes 4.
            for (int i = 0; i < RepeatTimes; i++)
            {
                SendUnrestricted(leave);
            }
            // The wait loop below ends only when SendToCallback clears the flag after this last
            // send.
            this.waitingToLeave = true;
            SendUnrestricted(leave);
            while (waitingToLeave) Thread.Sleep(TimeSpan.FromMilliseconds(0.1));
            // Returned only after the last send completed, so the pool cannot hand out the buffer
            // while it is still being sent.
            ReturnPacket(leave);

            lock (SyncRoot)
            {
                Presence.Clear();
            }
            MyID = 0;
            InClub = false;
            // Shutdown does not close the socket; the next InitializeClient disposes it.
            Client.Shutdown(SocketShutdown.Both);
            if (this.GroupMembershipChanged != null)
            {
                this.GroupMembershipChanged(this, false);
            }
        }

        private void ReturnPacket(IMulticastPacket packet)
        {
            this.pool.ReturnPacket(packet);
        }

        public void SendMessage(string message)
        {
            SendTextData(message, PacketType.TextMessage);
        }

        public void SendInfoRequest(string request)
        {
            SendTextData(request, PacketType.InfoRequest);
        }

        /// <summary>
        /// The borrowed packet goes back as soon as the blocking send finishes.
        /// </summary>
        private void SendTextData(string request, PacketType pType)
        {
            var packet = Borrow(pType);
            SendTextData(packet, request);
            ReturnPacket(packet);
        }

        private void SendTextData(IMulticastPacket packet, string data)
        {
            var buffer = Encoding.UTF8.GetBytes(data);
            // Text longer than the space after the header is cut to that many bytes; shorter text
            // sets ContentSize to its exact UTF-8 length.
            if (buffer.Length <= RawPacket.MAX_PACKET_SIZE - RawPacket.HeaderLength)
            {
                packet.ContentSize = (ushort)buffer.Length;
            }
            else
            {
                packet.ContentSize = RawPacket.MAX_PACKET_SIZE - RawPacket.HeaderLength;
            }
            // Only ContentSize bytes are copied; older bytes past them stay in the buffer but are
            // not sent.
            Array.Copy(buffer, 0, packet.Data, RawPacket.HeaderLength, packet.ContentSize);
            Send(packet);
        }

        public void Send(IMulticastPacket packet)
        {
            // When the client is not Ready or has no socket, the packet is logged as not sent and
            // dropped, and the caller still owns it.
            if (Ready && Client != null)
            {
                SendUnrestricted(packet);
            }
            else
            {
                Log("Message was not sent since you are not joined to the group", "system");
            }
        }

        private void SendUnrestricted(IMulticastPacket packet)
        {
            // Waits until the datagram is sent: callers return the packet to the pool, or change it, right after.
            Client.BeginSendTo(packet.Data, 0, packet.ContentSize + RawPacket.HeaderLength, SocketFlags.None, multicastEndpoint, this.sendTo, packet).AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// A NullReferenceException is ignored without a message; other send errors become system
        /// messages.
        /// </summary>
        private void SendToCallback(IAsyncResult result)
        {
            try
            {
                Client.EndSendTo(result);
            }
            catch (NullReferenceException) { }
            catch (Exception e)
            {
                Log(e.Message, e.GetType().Name);
            }
            // Whichever completion runs after LeaveGroup sets the flag clears it, which releases
            // LeaveGroup's wait.
            if (waitingToLeave)
            {
                this.waitingToLeave = false;
            }
        }

        public void SendPresenceRequest()
        {
            // Presence is cleared so it is rebuilt only from answers to this request.
            var request = Borrow(PacketType.PresenceRequest);
            lock (SyncRoot)
            {
                Presence.Clear();
            }
            for (int i = 0; i < RepeatTimes; i++)
            {
                Send(request);
            }
            // After 3.3 seconds PresenceTimer registers this client if it still has ID 0.
            this.timer.Start();
            ReturnPacket(request); 
        }

        /// <summary>
        /// Resets header fields that a previous user may have left; SenderID is the current ID,
        /// which is 0 before registration.
        /// </summary>
        private IMulticastPacket Borrow(PacketType type)
        {
            var packet         = this.pool.BorrowPacket();
            packet.Type        = type;
            packet.SenderID    = MyID;
            packet.ContentSize = 0;
            return             packet;
        }

        public void SendInfoResponse(string request, string response)
        {
            SendInfoResponse(request, response, 0);
        }

        /// <summary>
        /// Builds a new InfoResponsePacket rather than borrowing one, so nothing goes back to the
        /// pool; the two-argument form passes transfer ID 0.
        /// </summary>
        public void SendInfoResponse(string request, string response, ushort transferID)
        {
            var responsePacket             = new InfoResponsePacket(request, response);
            responsePacket.SenderID        = MyID;
            responsePacket.TransferID      = transferID;
            Send(responsePacket);
        }

        protected void SendPresenceResponse(IMulticastPacket request)
        {
            if (MyID == 0)
            {
                //We can't send presence response since out ID is equal 0
                //This would be invalid.
                //We must set ID greater than 0 to send PresenceResponse.
                //This can be done by calling RegisterClient() method which
                //provides action for adding a member (with proper ID to group).
                //Typically this method is called after PresenceRequest is send
                //with JoinGroup() and then PresenceTimer is elapsed.
                return;
            }
            var response        = Borrow(PacketType.PresenceResponse);
            // The payload is one byte of member count followed by the UTF-8 name; for example, 3
            // members and a 7-byte name give ContentSize 1 + 7 = 8.
            response.Data[RawPacket.HeaderLength] = MembersCount;
            response.ContentSize= 1;
            response.ContentSize += (ushort)Encoding.UTF8.GetBytes(ClientName, 0, ClientName.Length, response.Data, RawPacket.HeaderLength + 1);
            // Sent without the Ready check, like the leave notice.
            SendUnrestricted(response);
            ReturnPacket(response); 
        }

        private void Receive()
        {
            Receive(true);
        }

        /// <summary>
        /// Each posted receive borrows a packet and passes it as state; ReceiveFromCallback returns
        /// it. The sender endpoint is only the starting value BeginReceiveFrom requires, and
        /// EndReceiveFrom fills in the real one.
        /// </summary>
        private void Receive(bool log)
        {
            if (Ready)
            {
                var packet  = this.pool.BorrowPacket();
                EndPoint sender = new IPEndPoint(this.localEndpoint.Address, this.localEndpoint.Port);
                Client.BeginReceiveFrom(
                    packet.Data, 
                    0, 
                    packet.Data.Length, 
                    SocketFlags.None, 
                    ref sender, 
                    this.receiveFrom,
                    packet);
            }
            else
            {
                if(log) Log("Cannot receive. You are currently not joined to the group", "System");
            }
        }

        private void ReceiveFromCallback(IAsyncResult result)
        {
            var packet = result.AsyncState as IMulticastPacket;

            EndPoint sender = new IPEndPoint(localEndpoint.Address, localEndpoint.Port);
                
            try
            {
                // The next receive is posted before this one is ended, so the socket keeps a
                // pending receive while the packet is processed.
                Receive(false);
                Client.EndReceiveFrom(result, ref sender);
            }
            catch (Exception e)
            { 
                // When posting or ending a receive fails, the error is written to the console and
                // the datagram is dropped.
                Console.WriteLine("{0} {1}\n{2}", e.GetType().Name, e.Message, e.StackTrace);
                return;
            }
            // Processors read the sender from here; the packet returns to the pool after the loop,
            // so no processor may keep it.
            packet.Sender = (IPEndPoint)sender;
            for (int i = this.packetProcessors.Count - 1; i >= 0; i--)
            {
                if (this.packetProcessors[i](packet))
                {
                    break;
                }
            }
            ReturnPacket(packet);
        }

        private void ReceiveAsync()
        {
            ThreadPool.QueueUserWorkItem(this.receiveAsync);
        }

        /// <summary>
        /// Linear scan without locking; it throws ArgumentException when the ID is absent, which
        /// callers such as Log and ProcessLongPackets catch.
        /// </summary>
        public GroupMember GetMember(byte ID)
        {
            for (int i = 0; i < Presence.Count; i++)
            {
                if (Presence[i].ID == ID)
                {
                    return Presence[i];
                }
            }
            throw new ArgumentException("Group member noy found");
        }

        /// <summary>
        /// Scans under SyncRoot; when no member has the ID, First throws InvalidOperationException,
        /// not ArgumentException.
        /// </summary>
        public GroupMember GetMemberLocked(byte ID)
        {
            lock (SyncRoot)
            {
                return Presence.First(gm => gm.ID == ID);
            }
        }

        public GroupMember GetSender(IMulticastPacket packet)
        {
            return GetMember(packet.SenderID);
        }

        /// <summary>
        /// Only chat packets become messages; the sender name is looked up by ID, and an unknown
        /// sender leaves the Message as the packet-based constructor set it.
        /// </summary>
        public void Log(IMulticastPacket packet)
        {
            if (packet.Type == PacketType.TextMessage)
            {
                var message = new Message(packet);
                try
                {
                    var sender = GetMember(packet.SenderID);
                    message.Sender = sender.Name;
                }
                catch { }
                Log(message);
            }
        }

        public void Log(string message, string sender)
        {
            Log(new Message(message, sender));
        }

        private void Log(Message m)
        {
            // Messages changes only on the game's thread, whose Dispatcher runs this client's timers.
            if (this.timer.Dispatcher.CheckAccess())
            {
                Messages.Add(m);
            }
            else
            {
                // BeginInvoke queues the add, so messages from receive threads appear later but in
                // the order they were posted at the same priority.
                this.timer.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<Message>(Messages.Add), m);
            }
        }

        /// <summary>
        /// Takes one more than the highest known ID, so members 1, 2 and 5 give 6; with no members
        /// the ID is 1, and an ID already assigned is kept. The byte cast makes 255 + 1 wrap to 0.
        /// </summary>
        private void RegisterClient()
        {
            lock (SyncRoot)
            {
                if (MembersCount > 0 && MyID == 0)
                {
                    MyID = (byte)(Presence.Max(gm => gm.ID) + 1);
                }
                else if (MyID == 0)
                {
                    MyID = 1;
                }
            }

            var requestedName = this.ClientName;
            int uniquefier = 0;
            // While the name is taken, a counter is appended to the requested name: the default
            // name gives Player 0, then Player 1, until one is free.
            while (Presence.Select(p => p.Name).Contains(ClientName))
            {
                ClientName = requestedName + uniquefier++;
            }

            var register = Borrow(PacketType.RegisterMember);
            register.ContentSize = (ushort)Encoding.UTF8.GetBytes(ClientName, 0, ClientName.Length, register.Data, RawPacket.HeaderLength);
            
            // The loop counter is reused; the registration is sent RepeatTimes times through Send,
            // so nothing goes out when the client is not Ready. InClub becomes true when the echo
            // arrives.
            for (uniquefier = 0; uniquefier < RepeatTimes; uniquefier++)
                Send(register);
            ReturnPacket(register);
        }

        private void RemoveMember(IMulticastPacket packet)
        {
            // Matching relies on GroupMember's equality with a member built from the leave packet.
            var member = new GroupMember(packet);
            lock (SyncRoot)
            {
                Presence.Remove(member);
            }
            // The count in the log is taken after removal.
            Log(string.Format("{0} ({1}) left the group={2}", member.Name, member.ID, MembersCount), "system");
        }

        private void AddMember(IMulticastPacket packet)
        {
            var member = new GroupMember(packet);
            lock (SyncRoot)
            {
                // A known member is not added again; its entry is looked up by ID and takes the
                // packet's name, so a repeated registration or presence answer updates the name.
                // GetMember runs inside the same lock, which Monitor allows.
                if (!Presence.Contains(member))
                {
                    Presence.Add(member);
                    Log(string.Format("{0} ({1}) joined the group={2}", member.Name, member.ID, MembersCount), "system");
                }
                else
                {
                    var old = GetMember(member.ID);
                    old.Rename(member.Name);
                }
            }
        }

        public void RemovePacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            this.packetProcessors.Remove(processor);
        }

        public void AddPacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            this.packetProcessors.Add(processor);
        }

        /// <summary>
        /// Delegate equality compares target and method, so adding ProcessPing again for the same
        /// client does nothing.
        /// </summary>
        public void AddUniquePacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            if (this.packetProcessors.Contains(processor))
            {
                return;
            }
            AddPacketProcessor(processor);
        }

        public bool ProcessShortPackets(IMulticastPacket packet)
        {
            switch (packet.Type)
            {
                case PacketType.LeaveGroup:
                    // This client's own leave echo only clears its flags; another member's leave
                    // removes that member from Presence.
                    if (packet.SenderID == MyID)
                    {
                        Ready = false;
                        InClub = false;
                    }
                    else
                    {
                        RemoveMember(packet);
                    }
                    return true;
                case PacketType.PresenceRequest:
                    // No answer is sent while MyID is 0, including for this client's own request.
                    SendPresenceResponse(packet);
                    return true;
            }
            return false;
        }

        public bool ProcessPing(IMulticastPacket packet)
        {
            // Answers keep the original SenderID, because responders change only Type, so a
            // response carrying this client's ID answers one of its own pings.
            if (packet.Type == PacketType.PingResponse && packet.SenderID == MyID)
            {
                DateTime arrivedPacket = DateTime.Now;
                spinlock.Lock();
                try
                {
                    // An unknown TransferID throws; the catch unlocks and returns false so other
                    // processors may take the packet. The received flag makes later copies of the
                    // same answer, such as answers from several members, count once.
                    var roundTrip = pings[packet.TransferID];
                    if (!roundTrip.received)
                    {
                        lastPingPacket = DateTime.Now;
                        roundTrip.receiveDate = arrivedPacket;
                        roundTrip.received = true;
                        receivedPings++;
                    }
                }
                catch {
                    spinlock.Unlock();
                    return false;
                }
                spinlock.Unlock();
                return true;
            }
            else if (packet.Type == PacketType.Ping && packet.SenderID != MyID)
            {
                // Reuses the received buffer and sends it back with only Type changed; the send
                // blocks, so the buffer is not returned to the pool before it is sent.
                packet.Type = PacketType.PingResponse;
                SendUnrestricted(packet);
                return true;
            }
            return false;
        }

        public bool ProcessLongPackets(IMulticastPacket packet)
        {
            switch (packet.Type)
            {
                case PacketType.PresenceResponse:
                    // Presence answers and registrations both add the member or rename it.
                    AddMember(packet);
                    return true;
                case PacketType.RegisterMember:
                    AddMember(packet);
                    // Each received copy of this client's own registration raises the event, so it
                    // can fire up to RepeatTimes times.
                    if (packet.SenderID == MyID)
                    {
                        InClub = true;
                        if (this.GroupMembershipChanged != null)
                        {
                            this.GroupMembershipChanged(this, true);
                        }
                    }
                    return true;
                case PacketType.TextMessage:
                    Log(packet);
                    return true;
                case PacketType.DataTransferInit:
                    // This client's own transfer announcement is ignored.
                    if (MyID == packet.SenderID) { return true; }
                    GroupMember sender;
                    try
                    {
                        sender = GetMember(packet.SenderID);
                    }
                    catch (ArgumentException)
                    {
                        return true; // not in Presence yet: nothing is downloaded from it
                    }
                    // The download starts only for a sender already found in Presence.
                    FileManager.Instance.BeginDownload(packet, sender, this);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Raises DownloadCreated; FileManager.BeginDownload calls it before the download starts.
        /// </summary>
        internal void FireDownloadCreated(Download download, GroupMember member)
        {
            if (this.DownloadCreated != null)
            {
                this.DownloadCreated(download, member);
            }
        }

        public void PingTest()
        {
            // Runs only with no test in progress; the constructor already registers ProcessPing,
            // so adding it is skipped unless it was removed.
            if (this.receivedPings == 0 && this.sentPings == 0)
            {
                AddUniquePacketProcessor(ProcessPing);
                this.pings.Clear();
                IMulticastPacket packet = Borrow(PacketType.Ping);
                // Sends 128 pings with TransferID 1 to 128, 10 ms apart, which blocks the caller
                // for about 1.3 seconds; the single pooled packet can change after each Send
                // because Send waits for completion. sentPings counts each ping, even one that
                // Send dropped.
                for (ushort i = 1; i < 129; i++)
                {
                    packet.TransferID = i;
                    this.pings.Add(i, new RoundTrip
                    {
                        sendDate = DateTime.Now
                    });
                    Send(packet);
                    sentPings++;
                    Thread.Sleep(10);
                }
                lastPingPacket = DateTime.Now;
                this.pingTestTimer.Start();
                testReadyToEnd = true;
                ReturnPacket(packet);
            }
        }

        public void FinishTest()
        {
            var timeElapsed = DateTime.Now - this.lastPingPacket;
            if (this.testReadyToEnd)
            {
                // Ends when every ping was answered or 8 seconds passed since the last activity;
                // for example, 128 sent and 120 received ends after 8 quiet seconds with lost 8.
                if (this.sentPings == this.receivedPings || timeElapsed.TotalSeconds >= 8.0)
                {
                    this.testReadyToEnd = false;

                    var lost = this.sentPings - this.receivedPings;
                    // Unanswered pings give null, which Max, Min and Average skip; if none were
                    // answered, all three are null and print empty.
                    Func<RoundTrip, long?> selector = rt => rt.received ? new long?(rt.Time.Ticks) : null;
                    var max = this.pings.Values.Max(selector);
                    var min = this.pings.Values.Min(selector);
                    var avg = this.pings.Values.Average(selector);
                    var result = string.Format("sent={0}, rcv={1}, lost={2}{6}max={3}, min={4}, avg={5}{6}",
                        sentPings, receivedPings, lost, max, min, avg, Environment.NewLine);
                    try
                    {
                        // Results and each answered round trip in ticks are appended to
                        // pingtest.log in the working directory; write errors are ignored and the
                        // counters still reset.
                        using (var sw = new StreamWriter(new FileStream("pingtest.log", FileMode.Append, FileAccess.Write)))
                        {
                            sw.WriteLine("{0}", DateTime.Now);
                            sw.WriteLine(result);
                            sw.WriteLine();
                            foreach (var s in this.pings.Values)
                            {
                                if (s.received)
                                {
                                    sw.WriteLine(s.Time.Ticks);
                                }
                            }
                            sw.WriteLine("---" + Environment.NewLine);
                        }
                    }
                    catch { }
                    // Zeroed counters let PingTest start again.
                    this.receivedPings = 0;
                    this.sentPings = 0;
                }
            }
        }

        public void UploadFile(Stream stream, string filename)
        {
            // Needs a stream with a known Length; the whole content is read into one array with a
            // single Read call.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            
            UploadFile(buffer, filename);
        }

        public void UploadFile(byte[] buffer, string filename)
        {
            // Only the file-name part of the path is kept; each call replaces the stored upload
            // and starts its transfer.
            this.fileUpload = new Upload(this, buffer, Path.GetFileName(filename), 8, RawPacket.MAX_PACKET_SIZE, 30);
            this.fileUpload.InitializeTransfer();
        }
    }
}
