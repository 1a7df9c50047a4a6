/*
 * Sends UDP datagrams through an unbound socket. Start creates the socket, using the port only to
 * build an endpoint whose address family the socket takes; Send transmits to any endpoint, and
 * Stop closes the socket. Each method reports failure as false instead of throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Garvoto.Receiver.Droid.Audio
{
    public class UdpSocketOut
    {
        private Socket _serverSocket;
        private readonly IPAddress _ipa;

        public UdpSocketOut()
        {
            _ipa = IPAddress.Any;
        }

        public bool Start(int port = 0)
        {
            try
            {
                EndPoint localEP = new IPEndPoint(_ipa, port);

                _serverSocket = new Socket(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Before Start or after Stop the socket is null, the call throws inside the try, and false
        /// is returned.
        /// </summary>
        public bool Send(IPEndPoint ep, byte[] data)
        {
            try
            {
                _serverSocket.SendTo(data, 0, data.Length, 0, ep);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// It can be called repeatedly: with no socket it returns true without doing anything.
        /// </summary>
        public bool Stop()
        {
            try
            {
                Console.WriteLine("Stop UdpSocketOut");

                if (_serverSocket == null) return true;

                _serverSocket.Close();
                _serverSocket.Dispose();
                _serverSocket = null;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disposing only stops the socket, so Start can create a new one afterwards.
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("Dispose UdpSocketOut");
            Stop();
        }
    }
}
