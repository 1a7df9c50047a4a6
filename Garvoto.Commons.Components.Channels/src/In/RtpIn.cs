/*
 * Receives binary packets from clients over a Lidgren NetServer and raises them through NewPacket,
 * optionally limited to one sender. SetParameters has to succeed before Start, because Start reads
 * the stored RtpConfig for the application identifier and port and then registers NewMessage as
 * the receive callback. NewMessage reads one queued message per call. It forwards Data payloads
 * with the sender's address and writes the diagnostic message types to BaseLogger. ChangeClientIp
 * sets the sender filter that NewMessage checks under the shared lock, and Send writes bytes back
 * to one connection chosen by its unique identifier.
 */
using System;
using System.Linq;
using System.Threading;
using Lidgren.Network;

namespace Garvoto.Commons.Components.Channels.In {
    public class RtpIn : AudioChannelIn {
        /// <summary>
        /// Null until Start and again after Dispose; GetPort reports -1 while it is null.
        /// </summary>
        private NetServer _serverRtp;
        private bool _state;
        /// <summary>
        /// Guards _clientId, which ChangeClientIp writes while NewMessage reads it on thread-pool
        /// callbacks.
        /// </summary>
        private readonly object _locker;

        private RtpConfig _config;
        private string _eventCode;

        /// <summary>
        /// Holds a Lidgren RemoteUniqueIdentifier chosen through ChangeClientIp.
        /// </summary>
        private long _clientId;
        /// <summary>
        /// When true, debug, verbose and warning messages are logged too; errors and status changes
        /// are logged regardless.
        /// </summary>
        private bool _logger;

        public override event MessageDelegate NewPacket;

        public RtpIn() {
            _locker = new object();
        }

        public override int GetPort() {
            // Returns -1 before Start or after Dispose.
            return _serverRtp?.Port ?? -1;
        }

        public override bool Start() {
            try {
                // If SetParameters never succeeded, _config is null and this throws, so Start
                // returns false from the catch. An empty channel name returns false before any
                // server is created.
                if (string.IsNullOrEmpty(_config.ChannelName)) return false;
                // The channel name is the Lidgren application identifier, which connecting peers
                // must match. ConnectionTimeout and PingInterval are in seconds.
                var config = new NetPeerConfiguration(_config.ChannelName) {
                    AcceptIncomingConnections = true,
                    ConnectionTimeout = 60,
                    PingInterval = 5,
                    UseMessageRecycling = true,
                    Port = _config.Port,
                };
                // These enable the message types that NewMessage branches on. UnconnectedData and
                // latency updates are enabled too, but NewMessage takes no action on them.
                config.SetMessageTypeEnabled(NetIncomingMessageType.VerboseDebugMessage, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.Error, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.Data, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.StatusChanged, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionLatencyUpdated, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, true);
                config.SetMessageTypeEnabled(NetIncomingMessageType.Data, true);
                _serverRtp = new NetServer(config);
                // A plain SynchronizationContext posts each callback to the thread pool, so
                // NewMessage can run on several threads at once.
                _serverRtp.RegisterReceivedCallback(NewMessage, new SynchronizationContext());
                _serverRtp.Start();
                _state = true;
                return true;
            }
            catch (Exception) {
                BaseLogger.Log("RtpIn Start ");
                _state = false;
                return false;
            }
        }

        /// <summary>
        /// The argument is not used. Each call reads at most one message, and nothing happens if
        /// the server is already gone.
        /// </summary>
        private void NewMessage(object m) {
            try {
                var message = _serverRtp?.ReadMessage();
                if (message != null && message.MessageType == NetIncomingMessageType.Data) {
                    // Copies the whole payload into a new array for the event.
                    var data = message.ReadBytes(message.LengthBytes);
                    var ident = message.SenderConnection.RemoteUniqueIdentifier;
                    lock (_locker) {
                        // _clientId 0 means no filter. Otherwise only the chosen sender's packets
                        // are raised, all others are dropped silently.
                        if (_clientId != 0 && ident != _clientId) return;
                    }

                    // Ip is the sender's address as text, or null if there is no endpoint. The
                    // event is raised outside the lock, so handlers do not hold it.
                    NewPacket?.Invoke(this, new PacketArgs {Ip = message.SenderEndPoint?.Address?.ToString(), RtpPacket = data});
                } else if (message != null && message.MessageType == NetIncomingMessageType.DebugMessage) {
                    if (_logger) BaseLogger.Log("LDG[DebugMessage] " + message.ReadString());
                } else if (message != null && message.MessageType == NetIncomingMessageType.Error) {
                    BaseLogger.Log("LDG[Error] " + message.ReadString());
                } else if (message != null && message.MessageType == NetIncomingMessageType.ErrorMessage) {
                    BaseLogger.Log("LDG[ErrorMessage] " + message.ReadString());
                } else if (message != null && message.MessageType == NetIncomingMessageType.StatusChanged) {
                    // A StatusChanged message starts with one byte holding the new
                    // NetConnectionStatus.
                    var status = (NetConnectionStatus) message.ReadByte();
                    BaseLogger.Log($"LDG[StatusChanged] {status}");
                } else if (message != null && message.MessageType == NetIncomingMessageType.VerboseDebugMessage) {
                    if (_logger) BaseLogger.Log("LDG[VerboseDebugMessage] " + message.ReadString());
                } else if (message != null && message.MessageType == NetIncomingMessageType.WarningMessage) {
                    if (_logger) BaseLogger.Log("LDG[WarningMessage] " + message.ReadString());
                }
            }
            catch (Exception e) {
                // Any exception, including one thrown by a NewPacket handler, is logged and that
                // message is dropped.
                BaseLogger.Log(e, "RtpIn NewMessage");
            }
        }

        public override bool SetParameters(string jsonConfig) {
            try {
                // Invalid or null JSON returns false and keeps the previous config.
                var config = Extensions.Deserialize<RtpConfig>(jsonConfig);
                if (config == null) throw new Exception("Error, Config RtpIn incorrect");
                _config = config;
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "RtpIn SetParameters");
                return false;
            }
        }

        /// <summary>
        /// The finalizer goes through Dispose, which shuts the server down if it still exists.
        /// </summary>
        ~RtpIn() {
            BaseLogger.Log("Destroy RtpIn");
            Dispose();
        }

        public void ChangeClientIp(string ip) {
            try {
                if (string.IsNullOrEmpty(ip)) return;
                lock (_locker) {
                    if (ip?.Contains(".") ?? false) {
                        // Matches only connections that exist right now. If several share the
                        // address, the first one wins.
                        var clients = _serverRtp?.Connections?.Select(p => new {Ip = p.RemoteEndPoint.Address.ToString(), Identifier = p.RemoteUniqueIdentifier}).ToArray();
                        var client = clients?.FirstOrDefault(p => p.Ip == ip);
                        if (client != null) _clientId = client.Identifier;
                    } else {
                        _clientId = long.Parse(ip);
                    }
                }
            }
            catch (Exception e) {
                BaseLogger.Log(e, "RtpIn ChangeClientIp");
            }
        }

        /// <summary>
        /// Here ip is a RemoteUniqueIdentifier in decimal text, not an address, and port is
        /// ignored. Returns false when the server is not running, has no connections or ip is null.
        /// Otherwise it returns true whether or not a connection matched.
        /// </summary>
        public override bool Send(byte[] bytes, string ip = null, int port = 0) {
            try {
                if (_serverRtp?.Status != NetPeerStatus.Running || _serverRtp.Connections.Any() != true || ip == null)
                    return false;

                var message = _serverRtp.CreateMessage();
                message.Write(bytes);


                var client = _serverRtp.Connections.FirstOrDefault(p => p.RemoteUniqueIdentifier.ToString() == ip);
                if (client != null) _serverRtp.SendMessage(message, client, NetDeliveryMethod.ReliableOrdered);
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "RtpIn Send");
                return false;
            }
        }

        /// <summary>
        /// Leaves _serverRtp set, so GetPort still reports the old port, and a later Dispose calls
        /// Shutdown again.
        /// </summary>
        public override bool Stop() {
            try {
                _state = false;
                Thread.Sleep(500);
                _serverRtp?.UnregisterReceivedCallback(NewMessage);
                _serverRtp?.Shutdown("");
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "RtpIn ChangeClientIp");
                return false;
            }
        }

        /// <summary>
        /// Clearing the reference makes later Dispose calls, including the finalizer's, return
        /// early.
        /// </summary>
        public override void Dispose() {
            BaseLogger.Log("Dispose RtpIn");
            if (_serverRtp == null) return;
            _serverRtp.UnregisterReceivedCallback(NewMessage);
            _serverRtp.Shutdown("");
            _serverRtp = null;
        }
    }
}
