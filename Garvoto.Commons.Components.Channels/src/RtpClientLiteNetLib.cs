/*
 * Fills the same connect, receive and send role as the Lidgren client, using LiteNetLib. A
 * NetManager is driven by an EventBasedNetListener whose events fire only when PollEvents runs.
 * Start attaches the handlers, starts the manager and connects. It then launches a background loop
 * that polls every ms milliseconds while _state is true, and waits for the peer-connected event.
 * Payloads carry a length prefix both ways: Send writes it through one shared NetDataWriter and
 * NewMessage reads it back. Stop clears _state to end the loop, detaches the handlers, and stops
 * and drops the manager.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Garvoto.Commons.Components.Channels
{
    public class RtpClientLiteNetLib
    {
        public delegate void MessageDelegate(object sender, byte[] e);

        public event MessageDelegate NewPacket;

        private EventBasedNetListener _listener = null;
        private NetManager _clientRtp = null;
        private NetDataWriter _netDataWriter = null;
        private bool _state = false;
        private readonly object _locker = null;
        private Waiter<bool> _waiterConnect = null;
        private bool _logger = false;

        public RtpClientLiteNetLib(bool logger = false)
        {
            _logger = logger;
            _locker = new object();
            // The listener and writer are created once and reused across Start and Stop cycles;
            // handlers are attached in Start and removed in Stop.
            _listener = new EventBasedNetListener();
            _netDataWriter = new NetDataWriter();
        }

        public int GetPort()
        {
            return _clientRtp?.LocalPort ?? -1;
        }

        public bool Start(string channelName, string ip, int port, int localPort = 0, bool debug = false, int ms = 10)
        {
            try
            {
                if (_state) return false;
                if (string.IsNullOrEmpty(channelName)) return false;

                _waiterConnect = new Waiter<bool>();

                // LiteNetLib takes these durations in milliseconds, so the 60000 timeout and 5000
                // ping interval equal the 60 and 5 seconds given to the Lidgren client.
                _clientRtp = new NetManager(_listener, channelName)
                {
                    DisconnectTimeout = 60000,
                    DiscoveryEnabled = false,
                    MaxConnectAttempts = 10,
                    MergeEnabled = false,
                    PingInterval = 5000, //5000 for Tetra, 3000 for DMR, MPT...
                    ReconnectDelay = 500,
                    ReuseAddress = true,
                    UnconnectedMessagesEnabled = false
                };

                _listener.NetworkReceiveEvent += NewMessage;
                _listener.NetworkErrorEvent += NewNetworkErrorEvent;
                _listener.PeerConnectedEvent += NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent += NewPeerDisconnectedEvent;

                // If the manager cannot start, _state is false, the poll loop exits on its first
                // check and the wait below times out.
                _state = _clientRtp.Start(localPort);
                _clientRtp.Connect(ip, port);
                // Polling must begin before the wait, because PeerConnectedEvent, and with it the
                // waiter, only fires from PollEvents; every handler therefore runs on this loop's
                // thread.
                Task.Run(() =>
                {
                    while (_state)
                    {
                        try
                        {
                            _clientRtp?.PollEvents();
                        }
                        catch (Exception)
                        {
                            //Ignore
                        }
                        // ms sets the delay between polls; with the default of 10, queued events
                        // wait up to about 10 ms before dispatch.
                        Thread.Sleep(ms);
                    }
                });
                // Up to 10000 ms for PeerConnectedEvent; on timeout _state becomes false, the poll
                // loop ends and Stop releases the manager and the handlers.
                _state = _waiterConnect.Wait(10000);
                if (!_state) Stop();
                return _state;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Start RtpClientLiteNetLib");
                _state = false;
                return false;
            }
        }

        private void NewPeerDisconnectedEvent(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            BaseLogger.Log($"LNL[RtpClientLiteNetLib NewPeerDisconnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}");
        }

        private void NewPeerConnectedEvent(NetPeer peer)
        {
            BaseLogger.Log($"LNL[RtpClientLiteNetLib NewPeerConnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}");
            // _waiterConnect is null until the first Start, hence the null check.
            _waiterConnect?.Set(true);
        }

        private void NewNetworkErrorEvent(NetEndPoint endPoint, int socketErrorCode)
        {
            BaseLogger.Log($"LNL[RtpClientLiteNetLib NewNetworkErrorEvent] SOCKET_ERROR_CODE: {socketErrorCode}");
        }

        private void NewMessage(NetPeer peer, NetDataReader reader)
        {
            try
            {
                if (!_state) return;
                // Expects the length prefix written by PutBytesWithLength; a packet without one
                // throws here and is logged.
                var buffer = reader.GetBytesWithLength();
                NewPacket?.Invoke(this, buffer);
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "LDG[RtpClientLiteNetLib NewMessage]");
            }
        }

        public bool Send(byte[] bytes, SendOptions sendOptions = SendOptions.ReliableOrdered)
        {
            try
            {
                if (!_state || _clientRtp?.IsRunning != true) return false;
                // The single NetDataWriter is shared, so concurrent Send calls are serialized to
                // keep Reset and the write from interleaving.
                lock (_locker)
                {
                    _netDataWriter.Reset();
                    _netDataWriter.PutBytesWithLength(bytes);
                    // Sends only to the first peer; with no peer nothing is sent and the method
                    // still returns true, so true means only that the checks passed without an
                    // exception.
                    _clientRtp?.GetFirstPeer()?.Send(_netDataWriter, sendOptions);
                }
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Send RtpClientLiteNetLib");
                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                _state = false;
                // The pause, far longer than one poll at the default ms, gives the loop time to
                // see the cleared flag before the manager is stopped and set to null.
                Thread.Sleep(500);
                // Detaching here keeps a later Start from subscribing each handler twice; removing
                // a handler that is not attached has no effect, so Stop can run repeatedly.
                _listener.NetworkReceiveEvent -= NewMessage;
                _listener.NetworkErrorEvent -= NewNetworkErrorEvent;
                _listener.PeerConnectedEvent -= NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent -= NewPeerDisconnectedEvent;
                _clientRtp?.Stop();
                _clientRtp = null;
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Stop RtpClientLiteNetLib");
                return false;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The finalizer logs and goes through Dispose to Stop, including its 500 ms pause.
        /// </summary>
        ~RtpClientLiteNetLib()
        {
            BaseLogger.Log("Destroy RtpClientLiteNetLib");
            Dispose();
        }
    }
}
