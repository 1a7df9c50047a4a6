/*
 * Broadcasts buffers to every connected Lidgren client. SetParameters keeps only the channel name
 * from the JSON config. Start then creates a NetServer with that application identifier on the
 * given port, allowing up to 1024 connections. Send writes each buffer ReliableOrdered to all
 * connections. Stop shuts the server down but keeps the public reference, while Dispose shuts it
 * down and clears it.
 */
using System;
using System.Threading;
using Lidgren.Network;
using Garvoto.Commons.Components;

namespace Garvoto.Commons.Components.Channels.Out {
    public class RtpOut : AudioChannelOut {
        public NetServer ServerRtp;

        private bool _state;

        private string _channelName;

        #region Methods

        public RtpOut() {}

        public override int GetPort() {
            return ServerRtp?.Port ?? -1;
        }

        /// <summary>
        /// With the default port 0, the socket takes a free port, which GetPort then reports. No
        /// receive callback is registered, so incoming messages are never read here.
        /// </summary>
        public override bool Start(int port = default) {
            try {
                if (string.IsNullOrEmpty(_channelName)) return false;
                var config = new NetPeerConfiguration(_channelName) {Port = port, MaximumConnections = 1024};
                ServerRtp = new NetServer(config);
                ServerRtp.Start();
                _state = true;
                return true;
            }
            catch (Exception e) {
                Console.WriteLine("Exception " + e.Message);
                Console.WriteLine("StackTrace " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The endpoint argument is ignored and every connection gets the buffer. There is no try
        /// block, so exceptions from Lidgren reach the caller.
        /// </summary>
        public override bool Send(System.Net.IPEndPoint ip, byte[] buffer) {
            if (ServerRtp?.Status != NetPeerStatus.Running) return false;
            var message = ServerRtp.CreateMessage();
            message.Write(buffer);
            ServerRtp.SendToAll(message, NetDeliveryMethod.ReliableOrdered);
            return true;
        }

        /// <summary>
        /// Failure returns false without logging and leaves the previous channel name in place.
        /// </summary>
        public override bool SetParameters(string jsonConfig) {
            try {
                var config = Extensions.Deserialize<RtpConfig>(jsonConfig);
                if (config == null) throw new Exception("Error, Config RtpOut incorrect");
                _channelName = config.ChannelName;
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        ~RtpOut() {
            Console.WriteLine("Destroy RtpOut");
            Dispose();
        }

        /// <summary>
        /// ServerRtp stays set, so Dispose will call Shutdown again later.
        /// </summary>
        public override bool Stop() {
            try {
                Console.WriteLine("Stop RtpOut");
                _state = false;
                Thread.Sleep(500);

                ServerRtp?.Shutdown("");
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public override void Dispose() {
            Console.WriteLine("Dispose RtpOut");
            if (ServerRtp == null) return;
            ServerRtp.Shutdown("");
            ServerRtp = null;
        }

        #endregion
    }
}
