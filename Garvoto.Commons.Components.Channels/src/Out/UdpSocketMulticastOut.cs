/*
 * Sends datagrams to an IPv4 multicast group through a UDP socket connected to group and port.
 * Start(int) uses the default group, and Start(string, int) replaces the group first. Both
 * versions join the group, set the TTL and connect the socket. Send writes to that connected
 * destination, and SetParameters accepts any input and changes nothing. Stop and Dispose close the
 * socket and clear it, so repeated calls do nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Garvoto.Commons.Components.Channels.Out {
    public class UdpSocketMulticastOut:AudioChannelOut {
#region Attributes

        private Socket _serverSocket;
        /// <summary>
        /// This is the group used by Start(int) and returned by GetIp until Start(string, int)
        /// replaces it.
        /// </summary>
        private string _ipMulticastGroup = "239.0.0.222";
        /// <summary>
        /// Set only by a successful Start; GetPort returns -1 before that.
        /// </summary>
        private IPEndPoint _ipa;

#endregion

        public UdpSocketMulticastOut() {

        }

#region Methods

        public override bool SetParameters(string param) {
            return true;
        }

        public override int GetPort() {
            return _ipa?.Port ?? -1;
        }

        public string GetIp() {
            return _ipMulticastGroup;
        }

        public override bool Start(int port) {
            try {
                var multicastaddress = IPAddress.Parse(_ipMulticastGroup);
                _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // AddMembership joins the group on this socket.
                _serverSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastaddress));
                // Sets how many router hops each datagram may take.
                _serverSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 60);
                _ipa = new IPEndPoint(IPAddress.Parse(_ipMulticastGroup), port);
                // Connecting a UDP socket fixes its default destination, so Send needs no
                // endpoint.
                _serverSocket.Connect(_ipa);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The group is stored before it is parsed, so an invalid string still changes what GetIp
        /// returns even though Start returns false.
        /// </summary>
        public bool Start(string ipMul, int port) {
            try {
                _ipMulticastGroup = ipMul;
                var multicastaddress = IPAddress.Parse(_ipMulticastGroup);
                _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _serverSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastaddress));
                _serverSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 60);
                _ipa = new IPEndPoint(IPAddress.Parse(_ipMulticastGroup), port);
                _serverSocket.Connect(_ipa);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The ep argument is ignored. Returns false before Start or when the send throws.
        /// </summary>
        public override bool Send(IPEndPoint ep, byte[] data) {
            try {
                if (_serverSocket == null) return false;
                _serverSocket.Send(data, SocketFlags.None);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to close.
        /// </summary>
        public override bool Stop() {
            try {
                Console.WriteLine("Stop UdpSocketMulticastOut");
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
            Console.WriteLine("Dispose UdpSocketMulticastOut");
            if (_serverSocket == null) return;
            _serverSocket.Close();
            _serverSocket.Dispose();
            _serverSocket = null;
        }
#endregion
    }
}
