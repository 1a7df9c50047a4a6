/*
 * Unicast UDP sender. Start creates an unbound datagram socket, and Send addresses each datagram
 * to the endpoint passed on that call, so one instance can serve many destinations. SetParameters
 * accepts any input. Stop and Dispose close the socket and clear it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Garvoto.Commons.Audio;

namespace Garvoto.Commons.Components.Channels.Out {
    public class UdpSocketOut : AudioChannelOut {
        #region Attributes

        private Socket _serverSocket;
        /// <summary>
        /// Used only to pick the address family, so the socket is IPv4.
        /// </summary>
        private readonly IPAddress _ipa;

        #endregion

        #region Methods

        public UdpSocketOut() {
            _ipa = IPAddress.Any;
        }

        public override bool Start(int port = 0) {
            try {
                // The port never reaches the socket, since nothing is bound; the endpoint only
                // supplies the address family.
                EndPoint sep = new IPEndPoint(_ipa, port);
                _serverSocket = new Socket(sep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Sizes the send buffer to BufferAudio.CbPMax.
                _serverSocket.SendBufferSize = BufferAudio.CbPMax;
                return true;
            }

            catch (Exception) {
                return false;
            }
        }

        public override bool SetParameters(string param) {
            return true;
        }

        public override int GetPort() {
            // Returns -1 before the first SendTo, because the unbound socket has no local
            // endpoint. After that it returns the port the system assigned on the implicit bind.
            return _serverSocket?.LocalEndPoint is IPEndPoint endPoint ? endPoint.Port : -1;
        }

        /// <summary>
        /// Before Start the socket is null, so the call throws and Send returns false.
        /// </summary>
        public override bool Send(IPEndPoint ep, byte[] data) {
            try {
                _serverSocket.SendTo(data, 0

                    , data.Length, SocketFlags.None, ep);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to close. Clearing the field makes repeated calls do
        /// nothing.
        /// </summary>
        public override bool Stop() {
            try {
                Console.WriteLine("Stop UdpSocketOut");
                if (_serverSocket == null) return true;
                _serverSocket.Close();
                _serverSocket.Dispose();
                _serverSocket = null;
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        public override void Dispose() {
            Console.WriteLine("Dispose UdpSocketOut");
            if (_serverSocket == null) return;
            _serverSocket.Close();
            _serverSocket.Dispose();
            _serverSocket = null;
        }

        #endregion
    }
}
