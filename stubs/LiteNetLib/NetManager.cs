// Stand-in for LiteNetLib 0.7 (NetManager, NetPeer, NetEndPoint, EventBasedNetListener): the old API handed on to the served LiteNetLib 2.1.5.
extern alias LNL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using LiteNetLib.Utils;
using L = LNL::LiteNetLib;

namespace LiteNetLib
{
    public enum SendOptions { ReliableOrdered }

    public enum UnconnectedMessageType { Default }

    /// <summary>
    /// LiteNetLib 0.7 fills DisconnectInfo with the reason, socket error code and any extra data;
    /// this stub's DisconnectInfo holds none of them.
    /// </summary>
    public class DisconnectInfo { }

    public class NetEndPoint
    {
        public NetEndPoint(string host, int port) { Host = host; Port = port; }
        public string Host { get; }
        public int Port { get; }
        public override string ToString() => Host + ":" + Port;
        internal static NetEndPoint Of(IPEndPoint e) =>
            e == null ? null : new NetEndPoint((e.Address.IsIPv4MappedToIPv6 ? e.Address.MapToIPv4() : e.Address).ToString(), e.Port);
    }

    public class NetPeer
    {
        static long _next = DateTime.UtcNow.Ticks;
        static readonly object Lock = new object();
        readonly L.NetPeer _p;
        /// <summary>
        /// ConnectId here is a counter local to this process; in LiteNetLib 0.7 it is the id that
        /// both sides share from the connect request.
        /// </summary>
        NetPeer(L.NetPeer p) { _p = p; ConnectId = Interlocked.Increment(ref _next); }
        internal static NetPeer Of(L.NetPeer p) { if (p == null) return null; lock (Lock) return (NetPeer)(p.Tag ??= new NetPeer(p)); }
        internal static L.DeliveryMethod Map(SendOptions o) => Enum.Parse<L.DeliveryMethod>(o.ToString());
        public long ConnectId { get; }
        public NetEndPoint EndPoint => NetEndPoint.Of(_p);
        public void Send(NetDataWriter writer, SendOptions options) => _p.Send(writer.W, Map(options));
    }

    public class EventBasedNetListener
    {
        public delegate void OnPeerConnected(NetPeer peer);
        public delegate void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo);
        public delegate void OnNetworkError(NetEndPoint endPoint, int socketErrorCode);
        public delegate void OnNetworkReceive(NetPeer peer, NetDataReader reader);
        public delegate void OnNetworkReceiveUnconnected(NetEndPoint remoteEndPoint, NetDataReader reader, UnconnectedMessageType messageType);
        public delegate void OnNetworkLatencyUpdate(NetPeer peer, int latency);
        public event OnPeerConnected PeerConnectedEvent;
        public event OnPeerDisconnected PeerDisconnectedEvent;
        public event OnNetworkError NetworkErrorEvent;
        public event OnNetworkReceive NetworkReceiveEvent;
        public event OnNetworkReceiveUnconnected NetworkReceiveUnconnectedEvent;
        public event OnNetworkLatencyUpdate NetworkLatencyUpdateEvent;

        /// <summary>Queues this listener's events (reader data copied at once) for the manager's PollEvents.</summary>
        internal void Attach(L.EventBasedNetListener l, Action<Action> q)
        {
            l.PeerConnectedEvent += p => q(() => PeerConnectedEvent?.Invoke(NetPeer.Of(p)));
            l.PeerDisconnectedEvent += (p, i) => { var d = new DisconnectInfo(); q(() => PeerDisconnectedEvent?.Invoke(NetPeer.Of(p), d)); };
            l.NetworkErrorEvent += (e, err) => q(() => NetworkErrorEvent?.Invoke(NetEndPoint.Of(e), (int)err));
            l.NetworkReceiveEvent += (p, r, ch, m) => { var d = NetDataReader.From(r); q(() => NetworkReceiveEvent?.Invoke(NetPeer.Of(p), d)); };
            l.NetworkReceiveUnconnectedEvent += (e, r, t) => { var d = NetDataReader.From(r); q(() => NetworkReceiveUnconnectedEvent?.Invoke(NetEndPoint.Of(e), d, (UnconnectedMessageType)(int)t)); };
            l.NetworkLatencyUpdateEvent += (p, ms) => q(() => NetworkLatencyUpdateEvent?.Invoke(NetPeer.Of(p), ms));
        }
    }

    /// <summary>
    /// Accepts a connection by itself, only with the same connect key and while fewer than maxConnections peers are
    /// connected; the listener's events are raised in PollEvents.
    /// </summary>
    public class NetManager
    {
        readonly L.NetManager _m;
        readonly ConcurrentQueue<Action> _events = new ConcurrentQueue<Action>();
        readonly string _key;

        public NetManager(EventBasedNetListener listener, string connectKey) : this(listener, int.MaxValue, connectKey) { }

        public NetManager(EventBasedNetListener listener, int maxConnections, string connectKey)
        {
            var l = new L.EventBasedNetListener();
            _m = new L.NetManager(l) { UnsyncedEvents = true };
            _key = connectKey;
            l.ConnectionRequestEvent += r => { if (_m.ConnectedPeersCount < maxConnections) r.AcceptIfKey(_key); else r.Reject(); };
            listener?.Attach(l, _events.Enqueue);
        }

        public long DisconnectTimeout { get => _m.DisconnectTimeout; set => _m.DisconnectTimeout = (int)value; }
        public bool DiscoveryEnabled { get => _m.BroadcastReceiveEnabled; set => _m.BroadcastReceiveEnabled = value; }
        public int MaxConnectAttempts { get => _m.MaxConnectAttempts; set => _m.MaxConnectAttempts = value; }
        /// <summary>
        /// This is only stored in the stub; LiteNetLib 0.7 merges small packets into one when it is
        /// on.
        /// </summary>
        public bool MergeEnabled { get; set; }
        public int PingInterval { get => _m.PingInterval; set => _m.PingInterval = value; }
        public int ReconnectDelay { get => _m.ReconnectDelay; set => _m.ReconnectDelay = value; }
        public bool ReuseAddress { get => _m.ReuseAddress; set => _m.ReuseAddress = value; }
        public bool UnconnectedMessagesEnabled { get => _m.UnconnectedMessagesEnabled; set => _m.UnconnectedMessagesEnabled = value; }
        public int LocalPort => _m.LocalPort;
        public bool IsRunning => _m.IsRunning;
        public int PeersCount => _m.ConnectedPeersCount;

        public bool Start() => _m.Start();
        public bool Start(int port) => _m.Start(port);
        public void Stop() => _m.Stop();
        public void PollEvents() { while (_events.TryDequeue(out var raise)) raise(); }
        public NetPeer Connect(string host, int port) => NetPeer.Of(_m.Connect(host, port, _key));
        public void SendToAll(NetDataWriter writer, SendOptions options) => _m.SendToAll(writer.W, NetPeer.Map(options));
        public bool SendUnconnectedMessage(NetDataWriter writer, NetEndPoint remoteEndPoint) => _m.SendUnconnectedMessage(writer.W, remoteEndPoint.Host, remoteEndPoint.Port);

        public NetPeer[] GetPeers()
        {
            var peers = new List<L.NetPeer>();
            _m.GetConnectedPeers(peers);
            return peers.Select(NetPeer.Of).ToArray();
        }

        public NetPeer GetFirstPeer() => GetPeers().FirstOrDefault();

        /// <summary>The connected peer whose host (or host:port) is the given text.</summary>
        public NetPeer GetPeer(string host) => GetPeers().FirstOrDefault(p => p.EndPoint.Host == host || p.EndPoint.ToString() == host);
    }
}
