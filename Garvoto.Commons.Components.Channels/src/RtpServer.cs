/*
 * Hosts a Lidgren NetServer that accepts up to maxClients connections. It raises each received
 * Data payload as NewPacket and broadcasts byte arrays to every connection. Incoming messages
 * reach NewMessage through the registered callback. The _state flag, set by Start and cleared by
 * Stop, gates both receiving and SendToAll. The query methods read the live server and return -1,
 * "-1" or null before Start or after Dispose. Stop shuts the server down but keeps the instance,
 * while Dispose unregisters the callback and drops it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Lidgren.Network;

namespace Garvoto.Commons.Components.Channels
{
    public class RtpServer
    {
        public delegate void MessageDelegate(object sender, byte[] e);

        public event MessageDelegate NewPacket;

        private NetServer _serverRtp = null;
        private bool _state = false;
        private readonly object _locker = null;
        private bool _logger = false;

        public RtpServer(bool logger = false, bool logLDG = false)
        {
            _logger = logger;
            _locker = new object();
        }

        public int GetPort()
        {
            return _serverRtp?.Port ?? -1;
        }

        public string GetIp()
        {
            try
            {
                // Reports the local address the socket is bound to; a missing server, socket or
                // endpoint, or any exception, gives "-1".
                return ((IPEndPoint)_serverRtp?.Socket?.LocalEndPoint)?.Address?.ToString() ?? "-1";
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "GetIp RtpServer");
                return "-1";
            }
        }

        public bool Start(string channelName, int port = 0, int maxClients = 50)
        {
            try
            {
                // Unlike the client, Start has no running-state check: each call builds a new
                // NetServer and replaces _serverRtp.
                if (string.IsNullOrEmpty(channelName)) return false;

                // ConnectionTimeout and PingInterval are in seconds; MaximumConnections caps
                // accepted clients at maxClients, 50 by default, and a port of 0 takes any free
                // port, which GetPort then reports.
                var configServer = new NetPeerConfiguration(channelName)
                {
                    AcceptIncomingConnections = true,
                    MaximumConnections = maxClients,
                    ConnectionTimeout = 60,
                    PingInterval = 5, //5 for Tetra, 3 for DMR, MPT...
                    UseMessageRecycling = true,
                    Port = port
                };
                // All diagnostic types are enabled regardless of flags; NewMessage then logs
                // Error, ErrorMessage and StatusChanged always, and debug, verbose and warning
                // text only when _logger is true.
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.Error, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.VerboseDebugMessage, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.Data, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.StatusChanged, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionLatencyUpdated, true);
                configServer.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, true);
                _serverRtp = new NetServer(configServer);
                // Lidgren posts the callback to this plain SynchronizationContext, which queues
                // NewMessage on the thread pool, so NewPacket subscribers run there.
                _serverRtp.RegisterReceivedCallback(NewMessage, new SynchronizationContext());
                _serverRtp.Start();
                _state = true;
                return _state;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Start RtpServer");
                _state = false;
                return false;
            }
        }
        public bool SendToAll(byte[] bytes, NetDeliveryMethod netDeliveryMethod = NetDeliveryMethod.ReliableOrdered)
        {
            try
            {
                if (!_state || _serverRtp?.Status != NetPeerStatus.Running) return false;
                // With no connections nothing is built or sent, and the call still counts as
                // success.
                if (!_serverRtp.Connections.Any()) return true;
                var writeMessage = _serverRtp.CreateMessage();
                writeMessage.Write(bytes);
                // One message goes to all connections with the chosen delivery method;
                // per-connection results are not checked, so true means only that the broadcast
                // was handed to the library.
                _serverRtp.SendToAll(writeMessage, netDeliveryMethod);
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "SendToAll RtpServer");
                return false;
            }
        }
        public bool Stop()
        {
            try
            {
                // _state is cleared before the pause so NewMessage and SendToAll stop acting
                // during it; _serverRtp is kept, so Status, GetPort and the other queries still
                // read the shut-down server until Dispose.
                _state = false;
                Thread.Sleep(500);
                _serverRtp?.Shutdown("");
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Stop RtpServer");
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // A repeat Dispose returns at once, since the first call sets _serverRtp to null.
                if (_serverRtp == null) return;
                _serverRtp.UnregisterReceivedCallback(NewMessage);
                _serverRtp.Shutdown("");
                _serverRtp = null;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Dispose RtpServer");
            }
        }

        public int CountClientsConnected()
        {
            return _serverRtp?.ConnectionsCount ?? -1;
        }

        public NetPeerStatistics Statistics()
        {
            return _serverRtp?.Statistics;
        }

        public NetPeerStatus? Status()
        {
            return _serverRtp?.Status;
        }

        public string[] GetListClients()
        {
            try
            {
                // Each entry is a connection's remote endpoint as address and port text; the
                // result is null before Start or on an exception.
                return _serverRtp?.Connections.Select(p => p.RemoteEndPoint.ToString()).ToArray();
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "GetListClients RtpServer");
                return null;
            }
        }
        private void NewMessage(object m)
        {
            try
            {
                if (!_state) return;
                var inc = _serverRtp?.ReadMessage();
                // One queued message per callback; types with no branch, such as
                // ConnectionLatencyUpdated and UnconnectedData, are read and dropped.
                if (inc != null && inc.MessageType == NetIncomingMessageType.Data)
                {
                    var buffer = inc.ReadBytes(inc.LengthBytes);
                    // The event carries only the bytes, with this server as sender, so handlers
                    // cannot tell which client sent them, and nothing here relays them to other
                    // clients.
                    NewPacket?.Invoke(this, buffer);
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.DebugMessage)
                {
                    if (_logger) BaseLogger.Log("LDG[DebugMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.Error)
                {
                    BaseLogger.Log("LDG[Error] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.ErrorMessage)
                {
                    BaseLogger.Log("LDG[ErrorMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.StatusChanged)
                {
                    var connectionState = (NetConnectionStatus)inc.ReadByte();
                    BaseLogger.Log($"LDG[StatusChanged] {connectionState}");
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.VerboseDebugMessage)
                {
                    if (_logger) BaseLogger.Log("LDG[VerboseDebugMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.WarningMessage)
                {
                    if (_logger) BaseLogger.Log("LDG[WarningMessage] " + inc.ReadString());
                }
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "LDG[NewMessage] RtpServer");
            }
        }

        /// <summary>
        /// The finalizer logs and runs Dispose, so a server that was never disposed is still shut
        /// down when collected.
        /// </summary>
        ~RtpServer()
        {
            BaseLogger.Log("Destroy RtpServer");
            Dispose();
        }
    }
}
