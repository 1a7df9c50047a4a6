/*
 * Hosts a LiteNetLib server that receives length-prefixed byte arrays from peers, raises them
 * through NewPacket, and broadcasts buffers with SendToAll. Start builds a NetManager, attaches
 * the listener handlers, and runs a background task that polls events every ms milliseconds while
 * _state is true. Received events are therefore raised on that task's thread. Stop clears _state
 * to end the loop, detaches the handlers and stops the manager. Status reports with the Lidgren
 * NetPeerStatus type.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lidgren.Network;
using LiteNetLib;
using LiteNetLib.Utils;
using Garvoto.Commons.Components.Channels.Out;

namespace Garvoto.Commons.Components.Channels {
    public class RtpServerLiteNetLib {

#region Attribute

        /// <summary>
        /// The sender argument is the LiteNetLib NetPeer that sent the bytes.
        /// </summary>
        public delegate void MessageDelegate(object sender, byte[] e);

        public event MessageDelegate NewPacket;
        private EventBasedNetListener _listener;
        private NetManager _serverRtp;
        /// <summary>
        /// One writer is reused by every SendToAll call, and _locker serializes that reuse.
        /// </summary>
        private NetDataWriter _netDataWriter;
        /// <summary>
        /// True only between a successful Start and Stop. It gates the poll loop, received packets
        /// and SendToAll.
        /// </summary>
        private bool _state;
        private readonly object _locker;
        private bool _logger;
#endregion

#region Methods

        /// <summary>
        /// The listener and writer are created once and reused across Start and Stop cycles.
        /// </summary>
        public RtpServerLiteNetLib(bool logger = false, bool logLDG = false) {
            _logger = logger;
            _locker = new object();
            _listener = new EventBasedNetListener();
            _netDataWriter = new NetDataWriter();
        }

        public int GetPort() {
            return _serverRtp?.LocalPort ?? -1;
        }

        /// <summary>
        /// Returns false while started, or for an empty channel name without creating anything.
        /// The ms value is the pause between polls, so it bounds how late received events are raised.
        /// </summary>
        public bool Start(string channelName, int port = 0, int maxClients = 50, int ms = 10) {
            try {
                if (_state) return false;
                if (string.IsNullOrEmpty(channelName)) return false;
                // Timeouts and intervals here are in milliseconds. maxClients caps the peer count,
                // and channelName is the connection key that peers must match.
                _serverRtp = new NetManager(_listener, maxClients, channelName) {
                    DisconnectTimeout = 60000,
                    DiscoveryEnabled = false,
                    MaxConnectAttempts = 10,
                    MergeEnabled = false,
                    PingInterval = 5000,
                    ReconnectDelay = 5000,
                    ReuseAddress = true,
                    UnconnectedMessagesEnabled = false,
                };
                // Handlers are added on every call and removed only in Stop; calling Start again
                // after a failed Start without Stop raises each event twice.
                _listener.NetworkReceiveEvent += NewMessage;
                _listener.NetworkErrorEvent += NewNetworkErrorEvent;
                _listener.PeerConnectedEvent += NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent += NewPeerDisconnectedEvent;

                // If the socket cannot bind, _state is false, the poll task exits at once and
                // Start returns false.
                _state = _serverRtp.Start(port);
                // Exceptions from PollEvents are swallowed so one failure does not end the loop.
                Task.Run(() => {
                    while (_state) {
                        try {
                            _serverRtp?.PollEvents();
                        }
                        catch (Exception) {
                            // ignored
                        }

                        Thread.Sleep(ms);
                    }
                });
                
                return _state;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "Start RtpServerLiteNetLib");
                _state = false;
                return false;
            }
        }

        private void NewPeerDisconnectedEvent(LiteNetLib.NetPeer peer, DisconnectInfo disconnectInfo) {
            BaseLogger.Log($"LNL[RtpServerLiteNetLib NewPeerDisconnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}");
        }

        private void NewPeerConnectedEvent(LiteNetLib.NetPeer peer) {
            BaseLogger.Log($"LNL[RtpServerLiteNetLib NewPeerConnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}");
        }

        private void NewNetworkErrorEvent(LiteNetLib.NetEndPoint endPoint, int socketErrorCode) {
            BaseLogger.Log($"LNL[RtpServerLiteNetLib NewNetworkErrorEvent] SOCKET_ERROR_CODE: {socketErrorCode}");
        }

        /// <summary>
        /// Packets that arrive while _state is false are dropped. GetBytesWithLength reads the
        /// length-prefixed form that SendToAll writes.
        /// </summary>
        private void NewMessage(LiteNetLib.NetPeer peer, NetDataReader reader) {
            try {
                if (!_state) return;
                var bytes = reader.GetBytesWithLength();
                NewPacket?.Invoke(peer, bytes);
            }
            catch (Exception e) {
                BaseLogger.Log(e, "LNL[RtpServerLiteNetLib NewMessage]");
            }
        }

        /// <summary>
        /// Returns false when stopped. Returns true without sending when no peer is connected.
        /// </summary>
        public bool SendToAll(byte[] bytes, SendOptions sendOptions = SendOptions.ReliableOrdered) {
            try {
                if (!_state || _serverRtp?.IsRunning != true) return false;
                if (_serverRtp.PeersCount == 0) return true;
                lock (_locker) {
                    _netDataWriter.Reset();
                    // The length prefix lets the receiver's GetBytesWithLength recover the exact
                    // array.
                    _netDataWriter.PutBytesWithLength(bytes);
                    _serverRtp.SendToAll(_netDataWriter, sendOptions);
                }
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "SendToAll RtpServerLiteNetLib");
                return false;
            }
        }

        /// <summary>
        /// _state is cleared first, so the poll loop and NewMessage stop. Nulling the manager lets
        /// Start run again and makes GetPort return -1.
        /// </summary>
        public bool Stop() {
            try {
                _state = false;
                Thread.Sleep(500);
                _listener.NetworkReceiveEvent -= NewMessage;
                _listener.NetworkErrorEvent -= NewNetworkErrorEvent;
                _listener.PeerConnectedEvent -= NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent -= NewPeerDisconnectedEvent;
                _serverRtp?.Stop();
                _serverRtp = null;
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "Stop RtpServerLiteNetLib");
                return false;
            }
        }

        public void Dispose() {
            Stop();
        }

        /// <summary>
        /// Returns -1 when not started, which keeps it distinct from zero connected peers.
        /// </summary>
        public int CountClientsConnected() {
            return _serverRtp?.PeersCount ?? -1;
        }

        public NetPeerStatus Status() {
            if (!_state || _serverRtp?.IsRunning != true) return NetPeerStatus.NotRunning;
            return NetPeerStatus.Running;
        }

        /// <summary>
        /// Returns null when not started or on error.
        /// </summary>
        public string[] GetListClients() {
            try {
                return _serverRtp?.GetPeers().Select(p => p.EndPoint.ToString()).ToArray();
            }
            catch (Exception e) {
                BaseLogger.Log(e, "GetListClients RtpServerLiteNetLib");
                return null;
            }
        }

        /// <summary>
        /// The finalizer reaches Stop through Dispose.
        /// </summary>
        ~RtpServerLiteNetLib() {
            BaseLogger.Log("Destroy RtpServerLiteNetLib");
            Dispose();
        }

#endregion
    }
}
