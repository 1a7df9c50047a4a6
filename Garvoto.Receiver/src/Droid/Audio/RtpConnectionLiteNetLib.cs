/*
 * Implements AudioChannel over a LiteNetLib client. Connect builds a NetManager on the shared
 * listener and starts a task that polls events every 40 ms while _state is true. It then tries the
 * server's IPv4 and IPv6 addresses, waiting for the peer-connected event, and after connecting
 * sends "GETIPEP" to learn the endpoint the server reports. Incoming messages of 6 to 49 bytes
 * update that endpoint, and larger ones are raised as NewPacket. A 4-second timer acts as a
 * watchdog: packets counted between ticks show the stream is alive, and a silent tick triggers a
 * reconnect to the last port.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Utils;

namespace Garvoto.Receiver.Droid.Audio
{
    public class RtpConnectionLiteNetLib : AudioChannel
    {
        /// <summary>
        /// The listener outlives each NetManager: Connect adds the handlers and StopPlayback
        /// removes them. StartPlayback and the watchdog call StopPlayback before Connect so the
        /// handlers are not attached twice.
        /// </summary>
        private EventBasedNetListener _listener;
        private NetManager _client;
        private NetDataWriter _netDataWriter;
        /// <summary>
        /// True while the NetManager is running; the polling task exits once it turns false.
        /// </summary>
        private bool _state;
        /// <summary>
        /// True while playback is wanted or connected; the watchdog only reconnects while it is
        /// true.
        /// </summary>
        private bool _statePlayback;
        /// <summary>
        /// A new waiter is created on each Connect and is released by NewPeerConnectedEvent.
        /// </summary>
        private Waiter<bool> _waiterConnect;


        /// <summary>
        /// The port passed to the last Connect, which the watchdog reconnects to; 0 disables
        /// watchdog reconnects.
        /// </summary>
        private int _lastPort = 0;

        private System.Timers.Timer _timer;
        /// <summary>
        /// Counts data packets since the last tick, capped at 65536; a tick that finds 0 means
        /// nothing arrived.
        /// </summary>
        private int counterDisconnect = 0;
        private bool _reconnecting = false;

        public override event MessageDelegate NewPacket;

        public RtpConnectionLiteNetLib()
        {
            _listener = new EventBasedNetListener();
            _netDataWriter = new NetDataWriter();


            // The timer starts at once, but it does nothing until playback is on and a port has
            // been recorded.
            _timer = new System.Timers.Timer(4000);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }


        private float _lastLatency = -1;
        private string _lastMessage = "";

        /// <summary>
        /// Returns false when there is no DeviceInfo, when the NetManager does not start, when
        /// neither address connects, or on an exception, which is logged.
        /// </summary>
        public bool Connect(int port, string channelName = null)
        {
            try
            {
                DeviceInfoCls info = GarvotoDeviceResources.GetInstance?.DeviceInfo;
                if (info == null) return false;

                _waiterConnect = new Waiter<bool>();

                // For example, with IdLanguageSelected 3 the name is "RtpOutChannel/Streamer/3".
                if (channelName == null)
                    channelName = $"RtpOutChannel/Streamer/{info.IdLanguageSelected}";

                _lastPort = port;

                // With these settings a peer is dropped after 60 s of silence, pings go out every
                // 5 s, and up to 10 connect attempts are made 500 ms apart.
                _client = new NetManager(_listener, channelName)
                {
                    DisconnectTimeout = 60000L,
                    DiscoveryEnabled = false,
                    MaxConnectAttempts = 10,
                    MergeEnabled = false,
                    PingInterval = 5000,
                    ReconnectDelay = 500,
                    ReuseAddress = true,
                    UnconnectedMessagesEnabled = false
                };

                _listener.NetworkReceiveEvent += NewMessage;
                _listener.NetworkErrorEvent += NewNetworkErrorEvent;
                _listener.NetworkLatencyUpdateEvent += NewNetworkLatencyUpdateEvent;
                _listener.PeerConnectedEvent += NewPeerConnectedEvent;
                _listener.PeerDisconnectedEvent += NewPeerDisconnectedEvent;

                _state = _client.Start();

                // StopPlayback disables the timer, so the watchdog is re-armed here for the new
                // connection.
                _timer.Enabled = true;

                // Exceptions from PollEvents are swallowed so one bad event does not end the loop.
                // If Start failed, _state is already false and the loop exits at once.
                Task.Run(() =>
                {
                    while (_state)
                    {
                        try
                        {
                            _client?.PollEvents();
                        }
                        catch (Exception) { }
                        Thread.Sleep(40);
                    }
                });

                // The assignment clears _statePlayback and returns false in one step.
                if (!_state)
                    return _statePlayback = false;


                // TryConnect returns at once when _statePlayback is already true, so IPv6 is tried
                // only if IPv4 is missing or failed. The worst case is two waits of 3500 ms, about
                // 7 s.
                TryConnect(GarvotoDeviceResources.GetInstance?.ServerInfo?.ConsoleInternet?.Connections?.IpsServer?.Ipv4, port);
                TryConnect(GarvotoDeviceResources.GetInstance?.ServerInfo?.ConsoleInternet?.Connections?.IpsServer?.Ipv6, port);

                // The stored endpoint is cleared first; the server's reply arrives in NewMessage
                // as a short message and is stored again by SetIpEp.
                if (_statePlayback)
                {
                    SetIpEp(null);
                    byte[] message = Encoding.UTF8.GetBytes("GETIPEP");
                    Send(message);
                }

                return _statePlayback;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"RtpConnectionLiteNetLib Connect PORT: {(port == 0 ? GetPort() : port)}");
                return false;
            }
        }



        /// <summary>
        /// Each tick either reconnects or resets the counter. For example, if 120 packets arrived
        /// since the last tick, the counter is 120, the first block is skipped and the second
        /// resets it to 0. If none arrive before the next tick, the counter is still 0 and a
        /// reconnect runs.
        /// </summary>
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!_reconnecting && counterDisconnect == 0 && _statePlayback && _lastPort != 0)
                {
                    _reconnecting = true;
                    counterDisconnect = 1;

                    StopPlayback();
                    var state = Connect(_lastPort);
                    // Forced true, and the timer enabled again, even if Connect failed, so the next
                    // tick retries.
                    _statePlayback = true;
                    _timer.Enabled = true;
                    BaseLogger.Log($"Reconnect State: {state}", "No Info");
                    _reconnecting = false;
                }


                if (!_reconnecting && _statePlayback && counterDisconnect > 0)
                {
                    counterDisconnect = 0;
                }
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "_timer_Elapsed");
            }
        }


        /// <summary>
        /// An empty address or port 0 leaves _statePlayback false, so the caller's next address is
        /// still tried.
        /// </summary>
        private void TryConnect(string ip, int port)
        {
            if (_statePlayback) return;

            if (string.IsNullOrEmpty(ip) || port == 0)
            {
                _statePlayback = false;
                return;
            }

            _client.Connect(ip, port);
            _statePlayback = true;
            // NewPeerConnectedEvent sets this waiter to true. The wait is bounded at 3500 ms per
            // address. A connection polled before the wait started (the waiter drops it) shows in
            // _lastState.
            _statePlayback = _lastState == Lidgren.Network.NetConnectionStatus.Connected || _waiterConnect.Wait(3500)
                || _lastState == Lidgren.Network.NetConnectionStatus.Connected;
        }

        /// <summary>
        /// Kept for GetLatency.
        /// </summary>
        private void NewNetworkLatencyUpdateEvent(NetPeer peer, int latency)
        {
            _lastLatency = latency;
        }

        /// <summary>
        /// Recording Disconnected makes the next StartPlayback rebuild the connection instead of
        /// reusing it.
        /// </summary>
        private void NewPeerDisconnectedEvent(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            BaseLogger.Log($"LNL[RtpConnectionLiteNetLib NewPeerDisconnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}", "No Info");
            _lastState = Lidgren.Network.NetConnectionStatus.Disconnected;
        }

        private void NewPeerConnectedEvent(NetPeer peer)
        {
            BaseLogger.Log($"LNL[RtpConnectionLiteNetLib NewPeerConnectedEvent] PEER: {peer?.EndPoint?.ToString()}, ID: {peer?.ConnectId}", "No Info");
            _lastState = Lidgren.Network.NetConnectionStatus.Connected;
            _waiterConnect?.Set(true);
        }

        private void NewNetworkErrorEvent(NetEndPoint endPoint, int socketErrorCode)
        {
            BaseLogger.Log($"LNL[RtpConnectionLiteNetLib NewNetworkErrorEvent] SOCKET_ERROR_CODE: {socketErrorCode}", "No Info");
        }

        private Lidgren.Network.NetConnectionStatus _lastState = Lidgren.Network.NetConnectionStatus.Disconnected;

        /// <summary>
        /// Messages are ignored once StopPlayback has cleared _state.
        /// </summary>
        private void NewMessage(NetPeer peer, NetDataReader reader)
        {
            try
            {
                if (!_state) return;

                // Messages of 6 to 49 bytes are read as the server's endpoint reply to GETIPEP,
                // not as audio.
                if (reader.Data.Length < 50 && reader.Data.Length > 5)
                {
                    NetEndPoint ipep = reader.GetNetEndPoint();
                    SetIpEp(ipep);
                    return;
                }

                if (counterDisconnect < 65536)
                    counterDisconnect++;


                // The payload is length-prefixed, the same framing Send writes with
                // PutBytesWithLength.
                byte[] bytes = reader.GetBytesWithLength();
                NewPacket?.Invoke(this, bytes);
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "LDG[RtpClientLiteNetLib NewMessage]");
            }
        }


        /// <summary>
        /// A null endpoint clears the stored host to "" and the port to 0; nothing is stored when
        /// DeviceInfo is missing.
        /// </summary>
        private void SetIpEp(NetEndPoint ipep)
        {
            if (GarvotoDeviceResources.GetInstance.DeviceInfo == null)
                return;

            if (ipep == null)
            {
                GarvotoDeviceResources.GetInstance.DeviceInfo.IpServerLNL = "";
                GarvotoDeviceResources.GetInstance.DeviceInfo.PortServerLNL = 0;
                return;
            }

            GarvotoDeviceResources.GetInstance.DeviceInfo.IpServerLNL = ipep.Host;
            GarvotoDeviceResources.GetInstance.DeviceInfo.PortServerLNL = ipep.Port;
        }

        /// <summary>
        /// Reads bytes 2 and 3 big-endian, the RTP sequence number field; for example 0x01, 0x02
        /// gives 258. The buffer needs at least 4 bytes.
        /// </summary>
        public int Seq(byte[] bufpkt)
        {
            return (bufpkt[2] << 8) | bufpkt[3];
        }

        /// <summary>
        /// Reads bytes 4 to 7 big-endian, the RTP timestamp field. The uint cast keeps high values
        /// positive, so 0x80 00 00 00 gives 2147483648 rather than a negative number.
        /// </summary>
        public long Time(byte[] bufpkt)
        {
            return (uint)((bufpkt[4] << 24) | (bufpkt[5] << 16) | (bufpkt[6] << 8) | bufpkt[7]);
        }

        /// <summary>
        /// When already connected, or in state None, it only sets the playback flag, and port and
        /// channelName are ignored.
        /// </summary>
        public override bool StartPlayback(int port, string channelName = null)
        {
            if (_lastState == Lidgren.Network.NetConnectionStatus.Connected || _lastState == Lidgren.Network.NetConnectionStatus.None)
            {
                _statePlayback = true;
                return true;
            }

            // These two values keep the watchdog from starting its own reconnect while this
            // Connect runs. StopPlayback first releases a connection whose peer has gone.
            _reconnecting = true;
            counterDisconnect = 1;
            StopPlayback();
            var state = Connect(port, channelName);
            _reconnecting = false;

            return state;
        }

        /// <summary>
        /// Always returns true. The 250 ms pause, longer than the polling task's 40 ms sleep, lets
        /// that loop see _state false before the handlers are removed and _client is stopped and
        /// cleared.
        /// </summary>
        public override bool StopPlayback()
        {
            _statePlayback = false;
            _state = false;
            if(_timer != null)
            {
                _timer.Enabled = false;
            }
            Thread.Sleep(250);

            _listener.NetworkReceiveEvent -= NewMessage;
            _listener.NetworkErrorEvent -= NewNetworkErrorEvent;
            _listener.NetworkLatencyUpdateEvent -= NewNetworkLatencyUpdateEvent;
            _listener.PeerConnectedEvent -= NewPeerConnectedEvent;
            _listener.PeerDisconnectedEvent -= NewPeerDisconnectedEvent;

            _client?.Stop();
            _lastState = Lidgren.Network.NetConnectionStatus.Disconnected;
            _client = null;
            return true;
        }

        public override int GetPort()
        {
            return 0;
        }


        /// <summary>
        /// The send is refused only when the client is not running and the state is neither
        /// Connected nor None. When there is no peer nothing is sent, but true is still returned.
        /// </summary>
        public override bool Send(byte[] bytes)
        {
            try
            {
                if (_client?.IsRunning != true && _lastState != Lidgren.Network.NetConnectionStatus.Connected && _lastState != Lidgren.Network.NetConnectionStatus.None)
                    return false;

                _netDataWriter.Reset();
                _netDataWriter.PutBytesWithLength(bytes);
                _client?.GetFirstPeer()?.Send(_netDataWriter, SendOptions.ReliableOrdered);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public float GetLatency()
        {
            return _lastLatency;
        }

        public string GetMessage()
        {
            return _lastMessage;
        }

        public Lidgren.Network.NetConnectionStatus GetStatus()
        {
            return _lastState;
        }

        /// <summary>
        /// The finalizer runs the same teardown as Dispose.
        /// </summary>
        ~RtpConnectionLiteNetLib()
        {
            Console.WriteLine("Destroy RtpConnectionLiteNetLib");
            Dispose();
        }

        /// <summary>
        /// _lastPort is zeroed so a tick that is already running cannot reconnect, and then the
        /// timer is stopped and released.
        /// </summary>
        public override void Dispose()
        {
            Console.WriteLine("Dispose RtpConnectionLiteNetLib");
            StopPlayback();
            _lastPort = 0;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
