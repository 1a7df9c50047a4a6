/*
 * Receives length-prefixed byte payloads from LiteNetLib peers and raises NewPacket with the
 * sender's host and the bytes, optionally limited to a single peer by connection id. SetParameters
 * must succeed before Start, because Start reads the channel name and port from _config; with no
 * config, Start fails inside its catch and returns false. Start builds the NetManager, subscribes
 * the listener handlers and runs a background loop that calls PollEvents every 40 ms while _state
 * is true, and NewMessage and the log handlers run from that loop. ChangeClientIp sets _clientId
 * under _locker, and NewMessage reads it to drop other peers' packets. Stop clears _state, waits
 * for the loop to end, unsubscribes the handlers and stops the manager.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Garvoto.Commons.Components.Channels.In
{
    /// <summary>
    /// Create Connection for RTP using LiteNetLib
    /// </summary>
    public class RtpInLiteNetLib : AudioChannelIn
    {
        /// <inheritdoc />
        public override event MessageDelegate NewPacket;

        /// <summary>
        /// Constructor
        /// </summary>
        public RtpInLiteNetLib()
        {
            // The listener and writer are created once per instance and kept across Start/Stop
            // cycles, which is why Stop must unsubscribe the handlers; otherwise a second Start
            // would attach them twice and each message would be raised twice.
            _locker = new object();
            _listener = new EventBasedNetListener();
            _netDataWriter = new NetDataWriter();
        }

        /// <summary>
        /// Giving port of server socket
        /// </summary>
        /// <returns></returns>
        public override int GetPort()
        {
            // Gives -1 before Start and after Stop, since Stop nulls _serverRtp.
            return _serverRtp?.LocalPort ?? -1;
        }

        /// <summary>
        /// Starting Server
        /// </summary>
        /// <returns></returns>
        public override bool Start()
        {
            try
            {
                // The channel name is passed to NetManager as its key string, so an empty name
                // makes Start refuse before any socket is opened.
                if (string.IsNullOrEmpty(_config.ChannelName))
                {
                    return false;
                }
                // Up to 1024 peers; a peer silent for 60000 ms is dropped, and pings go out every
                // 5000 ms.
                _serverRtp = new NetManager(_listener, 1024, _config.ChannelName)
                {
                    DisconnectTimeout        = 60000,
                    DiscoveryEnabled         = false,
                    MaxConnectAttempts       = 10,
                    MergeEnabled             = false,
                    PingInterval             = 5000,
                    ReconnectDelay           = 5000,
                    ReuseAddress             = true,
                    UnconnectedMessagesEnabled = false
                };
                _listener.NetworkReceiveEvent += NewMessage;
                _listener.NetworkErrorEvent   += NewNetworkErrorEvent;
                _listener.PeerConnectedEvent  += NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent += NewPeerDisconnectedEvent;
                // Start on the manager binds the configured port; if that fails, _state is false,
                // the poll loop below exits at once and Start returns false.
                _state                        =  _serverRtp.Start(_config.Port);
                // LiteNetLib raises its events only inside PollEvents, so every handler in this
                // class runs on this task's thread, and an incoming packet can wait up to about 40
                // ms before it is seen.
                Task.Run(() =>
                {
                    // The loop ends only when Stop clears _state; Stop's 500 ms wait covers at
                    // least one more 40 ms pass.
                    while (_state)
                    {
                        try
                        {
                            // Null-conditional because Stop nulls _serverRtp while this loop may
                            // still be finishing a pass; exceptions are swallowed so one failing
                            // event does not end the loop.
                            _serverRtp?.PollEvents();
                        }
                        catch (Exception)
                        {//ignore
                        }

                        Thread.Sleep(40);
                    }
                });
                return _state;
            }
            catch (Exception)
            {
                BaseLogger.Log("RtpInLiteNetLib Start", "No Info");
                _state = false;
                return false;
            }
        }

        /// <summary>
        /// Peer disconnected
        /// </summary>
        /// <param name="peer"></param>
        /// <param name="disconnectInfo"></param>
        private void NewPeerDisconnectedEvent(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            BaseLogger.Log($"LNL[RtpInLiteNetLib NewPeerDisconnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}", "No Info");
        }
        
        /// <summary>
        /// New Peer connected
        /// </summary>
        /// <param name="peer"></param>
        private void NewPeerConnectedEvent(NetPeer peer)
        {
            BaseLogger.Log($"LNL[RtpInLiteNetLib NewPeerConnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}", "No Info");
        }

        /// <summary>
        /// Giving error code
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="socketErrorCode"></param>
        private void NewNetworkErrorEvent(NetEndPoint endPoint, int socketErrorCode)
        {
            BaseLogger.Log($"LNL[RtpInLiteNetLib NewNetworkErrorEvent] SOCKET_ERROR_CODE: {socketErrorCode}", "No Info");
        }

        /// <summary>
        /// Giving message and metadata
        /// </summary>
        /// <param name="peer"></param>
        /// <param name="reader"></param>
        private void NewMessage(NetPeer peer, NetDataReader reader)
        {
            try
            {
                // Drops messages still delivered by a final PollEvents after Stop has cleared
                // _state.
                if (!_state)
                {
                    return;
                }
                // Reads a length-prefixed array, the same framing Send writes with
                // PutBytesWithLength, so peers must send in that framing.
                byte[] bytes = reader.GetBytesWithLength();
                long   connectId;
                lock (_locker)
                {
                    connectId = peer.ConnectId;
                    // _clientId 0 accepts every peer; otherwise only the matching ConnectId
                    // passes. Example: with _clientId 42, a packet from a peer whose ConnectId is
                    // 7 is dropped.
                    if (_clientId!=0 && connectId != _clientId)
                    {
                        return;
                    }
                }
                // Raised outside the lock, so a slow subscriber does not hold up ChangeClientIp or
                // Send.
                NewPacket?.Invoke(this, new PacketArgs()
                {
                    Ip = peer.EndPoint?.Host,
                    RtpPacket = bytes
                });
            }
            catch (Exception e)
            {
                BaseLogger.Log(e, "LNL[RtpInLiteNetLib NewMessage]");
            }
        }

        /// <summary>
        /// Set configuration, returned if config is correct
        /// </summary>
        /// <param name="jsonConfig"></param>
        /// <returns></returns>
        public override bool SetParameters(string jsonConfig)
        {
            try
            {
                // Invalid JSON and a null result both end in the catch, which returns false and
                // leaves the previous _config unchanged.
                RtpConfig config = jsonConfig.Deserialize<RtpConfig>();
                if (config == null)
                {
                    throw new Exception("Error, Config RtpInLiteNetLib incorrect");
                }
                _config = config;
                return true;
            }
            catch (Exception e)
            {
                BaseLogger.Log(e, "RtpInLiteNetLib SetParameters");
                return false;
            }
        }

        /// <summary>
        /// Destroy
        /// </summary>
        ~RtpInLiteNetLib()
        {
            // The finalizer runs Stop through Dispose, including its 500 ms sleep, on the
            // finalizer thread.
            BaseLogger.Log("RtpInLiteNetLib Destroy", "No Info");
            Dispose();
        }

        /// <summary>
        /// Changing client IP for allow to send to One Client
        /// </summary>
        /// <param name="ip"></param>
        public void ChangeClientIp(string ip)
        {
            try
            {
                // A null or empty value keeps the current filter.
                if (string.IsNullOrEmpty(ip))
                {
                    return;
                }
                lock (_locker)
                {
                    // A string containing a dot is matched against the hosts of connected peers;
                    // any other string is parsed as a connection id. Example: "123" sets _clientId
                    // to 123, "abc" fails to convert and resets it to 0, and a dotted address with
                    // no connected peer from that host leaves _clientId unchanged.
                    if (ip?.Contains(".") ?? false)
                    {

                        // The peers are copied to an array, and if several share a host, the first
                        // one wins.
                        var ips = _serverRtp?.GetPeers()?.Select(p => new {Ip = p.EndPoint.Host, p.ConnectId})
                            .ToArray();
                        var ipSearch = ips?.FirstOrDefault(p => p.Ip == ip);
                        if (ipSearch != null)
                        {
                            _clientId = ipSearch.ConnectId;
                        }

                        return;
                    }

                    try
                    {
                        // "0" converts to 0, which also turns filtering off.
                        _clientId = Convert.ToInt64(ip);
                    }
                    catch (Exception)
                    {//ignore
                        _clientId = 0;
                    }
                }
            }
            catch (Exception e)
            {
                BaseLogger.Log(e, "RtpInLiteNetLib ChangeClientIp");
            }
        }

        /// <summary>
        /// Send packet RTP to Peer
        /// </summary>
        /// <param name="bytes">Packet</param>
        /// <param name="ip">Peer address</param>
        /// <param name="port">Unused</param>
        /// <returns>Error or true if success</returns>
        public override bool Send(byte[] bytes, string ip = null, int port = 0)
        {
            try
            {
                // Fails fast when the manager is not started, not running or has no connected
                // peers.
                if (!_state ||_serverRtp?.IsRunning != true || _serverRtp.PeersCount == 0)
                {
                    return false;
                }
                lock (_locker)
                {
                    // The shared writer is reset and filled under the lock so that concurrent Send
                    // calls cannot mix their bytes; the port argument is ignored.
                    _netDataWriter.Reset();
                    _netDataWriter.PutBytesWithLength(bytes);
                    // The peer is looked up by the ip argument, and any failure there or in
                    // sending ends in the catch, which logs and returns false.
                    NetPeer peer = _serverRtp.GetPeer(ip);
                    // ReliableOrdered makes LiteNetLib retransmit lost packets and deliver them in
                    // order.
                    peer.Send(_netDataWriter, SendOptions.ReliableOrdered);
                }
                return true;
            }
            catch (Exception e)
            {
                BaseLogger.Log(e, "RtpInLiteNetLib Send");
                return false;
            }
        }

        /// <summary>
        /// Stopping Server and disconnecting peers
        /// </summary>
        /// <returns></returns>
        public override bool Stop()
        {
            try
            {
                // Cleared first so that the poll loop and NewMessage stop; the 500 ms sleep, well
                // above the 40 ms poll interval, normally lets the loop finish before the handlers
                // are removed and the manager is stopped.
                _state = false;
                Thread.Sleep(500);//Delay for close receive socket event (PollEvents())
                _listener.NetworkReceiveEvent -= NewMessage;
                _listener.NetworkErrorEvent   -= NewNetworkErrorEvent;
                _listener.PeerConnectedEvent  -= NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent -= NewPeerDisconnectedEvent;
                _serverRtp?.Stop();
                // With the manager nulled, GetPort returns -1 and Send refuses; the next Start
                // creates a new manager.
                _serverRtp = null;
                return true;
            }
            catch (Exception e)
            {
                BaseLogger.Log(e, "Stop RtpInLiteNetLib");
                return false;
            }
        }

        /// <summary>
        /// Disposing Server
        /// </summary>
        public override void Dispose()
        {
            // Repeated calls are harmless apart from the 500 ms wait each time, since the handlers
            // are already removed and _serverRtp is null.
            Stop();
        }

        #region Variables

        /// <summary>
        /// Class Listener
        /// </summary>
        private EventBasedNetListener _listener;

        /// <summary>
        /// Class for create a RTP server
        /// </summary>
        private NetManager _serverRtp;

        /// <summary>
        /// Class for writing Bytes data
        /// </summary>
        private NetDataWriter _netDataWriter;

        /// <summary>
        /// State of streaming
        /// </summary>
        private bool _state;

        /// <summary>
        /// Locker
        /// </summary>
        private readonly object _locker;

        /// <summary>
        /// Configurations for changing
        /// </summary>
        private RtpConfig _config;

        /// <summary>
        /// Meta
        /// </summary>
        private string _eventCode;

        /// <summary>
        /// Client id
        /// </summary>
        private long _clientId;

        /// <summary>
        /// Logging (unused)
        /// </summary>
        private bool _logger;
#endregion
    }
}
