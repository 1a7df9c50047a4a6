// Stand-in for Lidgren.Network (NetPeerConfiguration, NetPeer, NetServer, NetClient): connections and delivery handed on to the served LiteNetLib 2.1.5.
extern alias LNL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using L = LNL::LiteNetLib;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType { Error, StatusChanged, UnconnectedData, ConnectionApproval, Data, DebugMessage, VerboseDebugMessage, WarningMessage, ErrorMessage, ConnectionLatencyUpdated }
    public enum NetConnectionStatus : byte { None, Connected, Disconnected }
    public enum NetPeerStatus { NotRunning, Running }
    public enum NetDeliveryMethod { ReliableOrdered }
    public enum NetSendResult { FailedNotConnected, Sent, Queued }

    /// <summary>Times are in seconds; unset (0) ones keep LiteNetLib's defaults. Only Data and StatusChanged are delivered unless enabled.</summary>
    public class NetPeerConfiguration
    {
        /// <summary>
        /// Lidgren also enables WarningMessage, ErrorMessage and DebugMessage by default; this stub
        /// starts with only these two, so errors reach ReadMessage only after
        /// SetMessageTypeEnabled.
        /// </summary>
        readonly HashSet<NetIncomingMessageType> _enabled = new HashSet<NetIncomingMessageType> { NetIncomingMessageType.Data, NetIncomingMessageType.StatusChanged };
        public NetPeerConfiguration(string appIdentifier) { AppIdentifier = appIdentifier; }
        public string AppIdentifier { get; }
        public bool AcceptIncomingConnections { get; set; }
        public float ConnectionTimeout { get; set; }
        public float PingInterval { get; set; }
        /// <summary>
        /// This has no effect in the stub; Lidgren reuses recycled message objects when it is on.
        /// </summary>
        public bool UseMessageRecycling { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Lidgren defaults to 32 connections; this stub sets no limit.
        /// </summary>
        public int MaximumConnections { get; set; } = int.MaxValue;
        public void SetMessageTypeEnabled(NetIncomingMessageType type, bool enabled) { if (enabled) _enabled.Add(type); else _enabled.Remove(type); }
        internal bool IsEnabled(NetIncomingMessageType type) => _enabled.Contains(type);
    }

    /// <summary>Only peers with the same application identifier connect; received messages queue for ReadMessage and each one posts the registered callbacks.</summary>
    public class NetPeer
    {
        static long _nextId = DateTime.UtcNow.Ticks;
        readonly ConcurrentQueue<NetIncomingMessage> _queue = new ConcurrentQueue<NetIncomingMessage>();
        readonly List<(SendOrPostCallback Callback, SynchronizationContext Context)> _callbacks = new List<(SendOrPostCallback, SynchronizationContext)>();
        readonly List<NetConnection> _connections = new List<NetConnection>();
        protected L.NetManager Manager;

        protected NetPeer(NetPeerConfiguration config) { Configuration = config; }
        public NetPeerConfiguration Configuration { get; }
        public NetPeerStatus Status { get; private set; }
        public int Port { get; private set; }
        public Socket Socket => typeof(L.LiteNetManager).GetField("_udpSocketv4", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(Manager) as Socket;
        public NetPeerStatistics Statistics => Manager == null ? null : new NetPeerStatistics(Manager.Statistics);
        public List<NetConnection> Connections { get { lock (_connections) return _connections.ToList(); } }
        public int ConnectionsCount { get { lock (_connections) return _connections.Count; } }

        public void Start()
        {
            var c = Configuration;
            var l = new L.EventBasedNetListener();
            Manager = new L.NetManager(l) { UnsyncedEvents = true, EnableStatistics = true };
            if (c.ConnectionTimeout > 0) Manager.DisconnectTimeout = (int)(c.ConnectionTimeout * 1000);
            if (c.PingInterval > 0) Manager.PingInterval = (int)(c.PingInterval * 1000);
            l.ConnectionRequestEvent += r =>
            {
                // Enabling ConnectionApproval changes nothing here: Lidgren would queue an
                // approval message and wait for Approve or Deny, while this stub decides at once.
                if (c.AcceptIncomingConnections && ConnectionsCount < c.MaximumConnections) Connection(r.AcceptIfKey(c.AppIdentifier));
                else r.Reject();
            };
            l.PeerConnectedEvent += p =>
            {
                var n = Connection(p);
                // Only Connected and Disconnected are reported; Lidgren also reports in-between
                // states such as InitiatedConnect and Disconnecting.
                Enqueue(NetIncomingMessageType.StatusChanged, n, w => { w.Write((byte)NetConnectionStatus.Connected); w.Write("Connected"); });
            };
            l.PeerDisconnectedEvent += (p, i) =>
            {
                var n = p.Tag as NetConnection;
                lock (_connections) _connections.Remove(n);
                var bye = i.AdditionalData?.AvailableBytes > 0 ? Encoding.UTF8.GetString(i.AdditionalData.GetRemainingBytes()) : i.Reason.ToString();
                Enqueue(NetIncomingMessageType.StatusChanged, n, w => { w.Write((byte)NetConnectionStatus.Disconnected); w.Write(bye); });
            };
            l.NetworkReceiveEvent += (p, r, ch, dm) =>
            {
                var data = r.GetRemainingBytes();
                r.Recycle();
                Enqueue(NetIncomingMessageType.Data, p.Tag as NetConnection, w => w.Write(data));
            };
            l.NetworkLatencyUpdateEvent += (p, ms) => Enqueue(NetIncomingMessageType.ConnectionLatencyUpdated, p.Tag as NetConnection, w => w.Write(ms / 1000f));
            l.NetworkErrorEvent += (e, err) => Enqueue(NetIncomingMessageType.ErrorMessage, null, w => w.Write($"{e} {err}"));
            if (!Manager.Start(c.Port)) throw new SocketException((int)SocketError.AddressAlreadyInUse);
            Port = Manager.LocalPort;
            Status = NetPeerStatus.Running;
        }

        /// <summary>Lists a peer once, from the moment it is accepted, so a send right after the remote side connects reaches it.</summary>
        NetConnection Connection(L.NetPeer p)
        {
            if (p == null) return null;
            lock (_connections)
            {
                if (p.Tag is NetConnection n) return n;
                _connections.Add(n = new NetConnection(p, Interlocked.Increment(ref _nextId)));
                p.Tag = n;
                return n;
            }
        }

        void Enqueue(NetIncomingMessageType type, NetConnection sender, Action<BinaryWriter> write)
        {
            if (!Configuration.IsEnabled(type)) return;
            var s = new MemoryStream();
            using (var w = new BinaryWriter(s)) write(w);
            _queue.Enqueue(new NetIncomingMessage(type, sender, s.ToArray()));
            lock (_callbacks) foreach (var c in _callbacks) c.Context.Post(c.Callback, this);
        }

        public void RegisterReceivedCallback(SendOrPostCallback callback, SynchronizationContext syncContext) { lock (_callbacks) _callbacks.Add((callback, syncContext)); }
        public void UnregisterReceivedCallback(SendOrPostCallback callback) { lock (_callbacks) _callbacks.RemoveAll(c => c.Callback == callback); }
        public NetIncomingMessage ReadMessage() => _queue.TryDequeue(out var m) ? m : null;
        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage();

        public void Shutdown(string bye)
        {
            Manager?.DisconnectAll(Encoding.UTF8.GetBytes(bye));
            Manager?.Stop();
            lock (_connections) _connections.Clear();
            Status = NetPeerStatus.NotRunning;
        }

        protected static NetSendResult Send(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            if (recipient == null) return NetSendResult.FailedNotConnected;
            recipient.Peer.Send(msg.Data, Enum.Parse<L.DeliveryMethod>(method.ToString()));
            return NetSendResult.Queued;
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config) { config.AcceptIncomingConnections = true; }
        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method) => Send(msg, recipient, method);
        public void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method) { foreach (var c in Connections) Send(msg, c, method); }
    }

    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration config) : base(config) { }
        public void Connect(string host, int port) => Manager.Connect(host, port, Configuration.AppIdentifier);
        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method) => Send(msg, Connections.FirstOrDefault(), method);
        public void Disconnect(string bye) => Manager?.DisconnectAll(Encoding.UTF8.GetBytes(bye));
    }
}
