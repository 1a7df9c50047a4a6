/*
 * Sends audio buffers to every peer of a LiteNetLib NetManager. SetParameters stores the channel
 * name from a JSON config, and Start then builds the manager with that name, binds the given port
 * and records the result in _state. Send writes a length-prefixed copy of the buffer through one
 * shared writer and broadcasts it reliably ordered. Stop, Dispose and the finalizer clear _state,
 * wait, stop the manager and drop it.
 */
using System;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using Garvoto.Commons.Components;

namespace Garvoto.Commons.Components.Channels.Out {
    /// <summary>
    /// LiteNetLib counterpart of RtpOut: broadcasts each buffer to all peers and needs
    /// SetParameters before Start.
    /// </summary>
    public class RtpOutLiteNetLib : AudioChannelOut {
        private NetManager _serverRtp;
        private NetDataWriter _netDataWriter;

        /// <summary>
        /// True only between a Start that bound its port and the next Stop; Send checks it together
        /// with IsRunning.
        /// </summary>
        private bool _state;

        private string _channelName;

        #region Methods

        public RtpOutLiteNetLib() {
            _netDataWriter = new NetDataWriter();
        }

        public override int GetPort() {
            // Returns -1 until Start creates the manager and again after Stop nulls it.
            return _serverRtp?.LocalPort ?? -1;
        }

        public override bool Start(int port = default) {
            try {
                // Without an earlier successful SetParameters the name is null, so Start returns
                // false before creating anything.
                if (string.IsNullOrEmpty(_channelName)) return false;
                // With no listener, received data and connection events are not surfaced by this
                // class.
                _serverRtp = new NetManager(null, _channelName) {
                    DisconnectTimeout = 60000,
                    DiscoveryEnabled = false,
                    MaxConnectAttempts = 10,
                    MergeEnabled = false,
                    PingInterval = 5000,
                    ReconnectDelay = 5000,
                    ReuseAddress = true,
                    UnconnectedMessagesEnabled = false,
                };
                // Start returns false when the port cannot be bound; Send then refuses to send.
                _state = _serverRtp.Start(port);
                return _state;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "Start RtpOutLiteNetLib");
                return false;
            }
        }

        public override bool Send(System.Net.IPEndPoint ip, byte[] buffer) {
            try {
                if (!_state || _serverRtp?.IsRunning != true) return false;
                // No peers counts as success, matching RtpServerLiteNetLib.SendToAll.
                if (_serverRtp.GetPeers().Any() != true) return true;
                // The writer is shared across calls, so concurrent Send calls take turns on it.
                lock (_netDataWriter) {
                    _netDataWriter.Reset();
                    // The length prefix lets a receiver using GetBytesWithLength, as
                    // RtpServerLiteNetLib.NewMessage does, get back exactly these bytes.
                    _netDataWriter.PutBytesWithLength(buffer);
                    _serverRtp.SendToAll(_netDataWriter, SendOptions.ReliableOrdered);
                }
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "Send RtpOutLiteNetLib");
                return false;
            }
        }

        public override bool SetParameters(string jsonConfig) {
            try {
                var config = Extensions.Deserialize<RtpConfig>(jsonConfig);
                if (config == null) throw new Exception("Error, Config RtpOutLiteNetLib incorrect");
                // Only ChannelName is kept; the port comes from Start's argument instead.
                _channelName = config.ChannelName;
                return true;
            }
            catch (Exception) {
                // A bad or null config returns false without logging and leaves any earlier
                // channel name in place.
                return false;
            }
        }

        ~RtpOutLiteNetLib() {
            Console.WriteLine("Destroy RtpOutLiteNetLib");
            Dispose();
        }

        public override bool Stop() {
            try {
                // Clearing _state first makes new Send calls return false, and the pause gives
                // sends already past that check time to finish before the manager is nulled.
                _state = false;
                Thread.Sleep(500);
                _serverRtp?.Stop();
                _serverRtp = null;
                return true;
            }
            catch (Exception e) {
                BaseLogger.Log(e, "Stop RtpServerLiteNetLib");
                return false;
            }
        }

        public override void Dispose() {
            // Repeated calls only meet a null manager in Stop.
            Stop();
        }

        #endregion
    }
}
