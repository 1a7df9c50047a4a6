/*
 * Wraps a Lidgren NetClient as one connection to a remote peer. Start builds the configuration,
 * starts the client, connects, and then blocks until the connection reports Connected or the wait
 * times out. Incoming messages reach NewMessage through the registered callback. Data payloads are
 * raised as NewPacket byte arrays and the other types are logged. The _state flag ties the methods
 * together: Start sets it, Send and NewMessage do nothing without it, and Stop clears it before
 * shutting the client down. Dispose and the finalizer unregister the callback and release the
 * client.
 */
using System;
using System.Threading;
using Lidgren.Network;

namespace Garvoto.Commons.Components.Channels
{
    public class RtpClient
    {
        public delegate void MessageDelegate(object sender, byte[] e);

        public event MessageDelegate NewPacket;

        private NetClient _clientRtp = null;
        private bool _state = false;
        private readonly object _locker = null;
        private Waiter<bool> _waiterConnect = null;
        private bool _logger = false;

        public RtpClient(bool logger = false)
        {
            _logger = logger;
            _locker = new object();
        }

        public int GetPort()
        {
            // Returns -1 before Start or after Dispose, when _clientRtp is null; Stop alone keeps
            // the client, so the port is still reported.
            return _clientRtp?.Port ?? -1;
        }

        public bool Start(string channelName, string ip, int port, int localPort = 0, bool debug = false)
        {
            try
            {
                // A second Start while _state is true is refused; Stop must run first.
                if (_state) return false;
                if (string.IsNullOrEmpty(channelName)) return false;

                _waiterConnect = new Waiter<bool>();

                // Lidgren takes ConnectionTimeout and PingInterval in seconds; a localPort of 0
                // lets the socket take any free port, which GetPort then reports.
                var configClient = new NetPeerConfiguration(channelName)
                {
                    ConnectionTimeout = 60,
                    PingInterval = 5, //5 for Tetra, 3 for DMR, MPT...
                    UseMessageRecycling = true,
                    Port = localPort
                };
                // Error, ErrorMessage, ConnectionApproval, VerboseDebugMessage and WarningMessage
                // arrive only when debug is true; StatusChanged must stay enabled because the
                // Connected status is what releases the wait in Start.
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.Error, debug);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.UnconnectedData, true);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.ErrorMessage, debug);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.Data, true);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.StatusChanged, true);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval, debug);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.ConnectionLatencyUpdated, true);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.VerboseDebugMessage, debug);
                configClient.SetMessageTypeEnabled(NetIncomingMessageType.WarningMessage, debug);
                _clientRtp = new NetClient(configClient);
                // Lidgren posts the callback to this plain SynchronizationContext, which queues
                // NewMessage on the thread pool, so handlers and NewPacket subscribers run off the
                // calling thread.
                _clientRtp.RegisterReceivedCallback(NewMessage, new SynchronizationContext());
                _clientRtp.Start();
                _clientRtp.Connect(ip, port);
                // _state must be true before the wait below, because NewMessage returns early
                // while it is false and would ignore the StatusChanged message that completes the
                // wait.
                _state = true;

                // Blocks up to 10000 ms for Connected; on timeout _state becomes false, the client
                // is shut down and later Send calls return false.
                _state = _waiterConnect.Wait(10000);
                if (!_state) _clientRtp.Shutdown("");
                return _state;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Start RtpClient");
                _state = false;
                return false;
            }
        }
        public bool Send(byte[] bytes, NetDeliveryMethod netDeliveryMethod = NetDeliveryMethod.ReliableOrdered)
        {
            try
            {
                // Refuses when Start has not succeeded, after Stop, or when the client is not
                // running.
                if (!_state || _clientRtp?.Status != NetPeerStatus.Running) return false;

                var writeMessage = _clientRtp.CreateMessage();
                writeMessage.Write(bytes);
                var result = _clientRtp.SendMessage(writeMessage, netDeliveryMethod);
                // Any send result other than Queued or Sent gives false.
                return result == NetSendResult.Queued || result == NetSendResult.Sent;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Send RtpClient");
                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                // Clearing _state first makes Send refuse and NewMessage ignore messages during
                // the 500 ms pause before shutdown; _clientRtp is kept, so only Dispose releases
                // it.
                _state = false;
                Thread.Sleep(500);
                _clientRtp?.Shutdown("");
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Stop RtpClient");
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // A repeat call returns at once, since the first call sets _clientRtp to null.
                if (_clientRtp == null) return;
                _clientRtp.UnregisterReceivedCallback(NewMessage);
                _clientRtp.Disconnect("");
                _clientRtp.Shutdown("");
                _clientRtp = null;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Dispose RtpClient");
            }
        }

        private void NewMessage(object m)
        {
            try
            {
                if (!_state) return;
                // Each callback reads at most one queued message; a null read, or a type with no
                // branch such as UnconnectedData, falls through and is dropped.
                var inc = _clientRtp?.ReadMessage();
                if (inc != null && inc.MessageType == NetIncomingMessageType.Data)
                {
                    // Send writes the array without a length prefix, so reading LengthBytes yields
                    // exactly the sender's byte array.
                    var buffer = inc.ReadBytes(inc.LengthBytes);
                    NewPacket?.Invoke(this, buffer);
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.ConnectionApproval)
                {
                    var lidgrenInternal = inc.ReadBoolean();
                    if (_logger) BaseLogger.Log($"LDG[ConnectionApproval] {lidgrenInternal}");
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.ConnectionLatencyUpdated)
                {
                    var latency = inc.ReadFloat();
                    if (_logger) BaseLogger.Log($"LDG[ConnectionLatencyUpdated] {Math.Round(latency, 0)}");
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.DebugMessage)
                {
                    if (_logger) BaseLogger.Log("LDG[DebugMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.Error)
                {
                    // Error, ErrorMessage and WarningMessage are logged whatever _logger is, while
                    // approval, latency, debug and verbose messages need it.
                    BaseLogger.Log("LDG[Error] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.ErrorMessage)
                {
                    BaseLogger.Log("LDG[ErrorMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.StatusChanged)
                {
                    // The status is the first byte of a StatusChanged message; Connected sets the
                    // waiter to true, which ends the wait in Start with success, and other
                    // statuses are only logged.
                    var connectionState = (NetConnectionStatus)inc.ReadByte();
                    BaseLogger.Log($"LDG[StatusChanged] {connectionState}");
                    if (connectionState == NetConnectionStatus.Connected)
                    {
                        _waiterConnect.Set(true);
                    }
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.VerboseDebugMessage)
                {
                    if (_logger) BaseLogger.Log("LDG[VerboseDebugMessage] " + inc.ReadString());
                }
                else if (inc != null && inc.MessageType == NetIncomingMessageType.WarningMessage)
                {
                    BaseLogger.Log("LDG[WarningMessage] " + inc.ReadString());
                }
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "NewMessage RtpClient");
            }
        }

        /// <summary>
        /// The finalizer logs and runs Dispose, so an undisposed client is still disconnected and
        /// shut down when collected.
        /// </summary>
        ~RtpClient()
        {
            BaseLogger.Log("Destroy RtpClient");
            Dispose();
        }
    }
}
