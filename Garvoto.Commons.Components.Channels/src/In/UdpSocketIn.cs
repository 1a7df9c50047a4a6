/*
 * Receives UDP datagrams on a configured port and raises NewPacket with the sender's address and a
 * copy of the bytes, keeping exactly one asynchronous receive pending. SetParameters sets the
 * port, and Start binds the socket and posts the first BeginReceiveFrom. Each Received call
 * completes that receive, filters the datagram and, in its finally block, posts the next receive,
 * so the chain continues until Stop or Dispose nulls _serverSocket. ChangeClientIp and
 * ChangeClientSource switch between filtering by sender address (locking onto the first sender
 * when no address is set) and filtering by the byte at index 8 of the datagram. _locker guards the
 * filter fields and the shared receive buffer.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Garvoto.Commons.Components.Channels.In
{
    /// <summary>
    /// Class for a receive RTP Packet from stunnel or peer
    /// </summary>
    public class UdpSocketIn : AudioChannelIn
    {
        /// <inheritdoc />
        public override event MessageDelegate NewPacket;

        /// <summary>
        /// Constructor
        /// </summary>
        public UdpSocketIn()
        {
            // The lock guards _clientIp, _sourceId and the whole body of Received.
            _locker = new object();
        }

        /// <summary>
        /// Sets receive port
        /// </summary>
        /// <param name="jsonConfig"></param>
        /// <returns></returns>
        public override bool SetParameters(string jsonConfig)
        {
            try
            {
                // On any failure the method returns false without logging and leaves _port
                // unchanged.
                UdpSocketConfig config = jsonConfig.Deserialize<UdpSocketConfig>();
                if (config == null)
                {
                    throw new Exception("Error, Config UdpSocketIn incorrect");
                }

                // Port 0 lets the operating system choose a port; Start then reads the real port
                // back into _port, so later rebinds reuse it. Example: 0 becomes, say, 50000 after
                // Start.
                _port         = config.Port;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Giving port server socket
        /// </summary>
        /// <returns></returns>
        public override int GetPort()
        {
            // Throws before Start and after Stop, because _serverSocket is null then.
            return ((IPEndPoint) _serverSocket.LocalEndPoint).Port;
        }

        /// <summary>
        /// Starting server socket for recive RTP packet
        /// </summary>
        /// <returns></returns>
        public override bool Start()
        {
            try
            {
                // This any-address endpoint provides the address family and the ref endpoint that
                // BeginReceiveFrom fills with the sender; it is also passed as state, but Received
                // never reads it.
                EndPoint serverEp    = new IPEndPoint(IPAddress.Any, 0);
                _serverSocket = new Socket(serverEp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // A 1 MB kernel buffer lets bursts queue while Received is busy under the lock.
                _serverSocket.ReceiveBufferSize = _SizeBuffer;
                // ReuseAddress is set before Bind so that the rebinds in Received can take the
                // same port again.
                _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _serverSocket.Bind(new IPEndPoint(IPAddress.Any, _port));
                // Only this one receive is posted here; each later receive is posted from the
                // finally block of Received.
                _serverSocket.BeginReceiveFrom(_byteData, 0, _byteData.Length, SocketFlags.None, ref serverEp,
                                               Received, serverEp);
                // Read after Bind so that a configured port of 0 is replaced by the assigned one.
                _port = GetPort();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception {e.Message}");
                Console.WriteLine($"StackTrace {e.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Changing client IP for allow to receive only a client packet
        /// </summary>
        /// <param name="ip"></param>
        public void ChangeClientIp(string ip)
        {
            // Switches to address filtering. A null ip makes the next sender become the client
            // again, while an empty string never matches, so every datagram is dropped.
            _useSourceOrClientIp = false;
            lock (_locker)
            {
                _clientIp = ip;
            }
        }

        /// <summary>
        /// Changing source Id peer for allow to receive only a client packet
        /// </summary>
        /// <param name="sourceId"></param>
        public void ChangeClientSource(int sourceId)
        {
            // Switches to source filtering; the stored client address is kept but ignored until
            // ChangeClientIp is called.
            _useSourceOrClientIp = true;
            lock (_locker)
            {
                _sourceId = sourceId;
            }
        }

        /// <summary>
        /// Stopping server and disposing
        /// </summary>
        /// <returns></returns>
        public override bool Stop()
        {
            try
            {
                // Returns false if the socket was never started or is already stopped.
                if (_serverSocket == null)
                {
                    return false;
                }
                // Nulled before closing, so the pending receive callback sees the stop and does not rebind.
                var socket = _serverSocket;
                _serverSocket = null;
                socket.Close();
                socket.Dispose();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception UdpSocketIn => Stop {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disposing
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Same teardown as Stop without a result; calling either after the other finds
                // null and does nothing.
                if (_serverSocket == null)
                {
                    return;
                }
                var socket = _serverSocket;
                _serverSocket = null;
                socket.Close();
                socket.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception UdpSocketIn => Dispose {e.Message}");
            }
        }

        /// <summary>
        /// Callback event for packet receive
        /// </summary>
        /// <param name="iar"></param>
        private void Received(IAsyncResult iar)
        {
            // Once Stop or Dispose has nulled the socket, the completed receive is left without
            // EndReceiveFrom and no new receive is posted.
            if (_serverSocket == null)
            {
                return;
            }
            try
            {
                // The lock is held across EndReceiveFrom, filtering and the NewPacket call, so
                // subscribers run while it is held and ChangeClientIp waits for them; _byteData
                // cannot be overwritten meanwhile because the next receive is posted only after
                // the lock is released.
                lock (_locker)
                {
                    int length = _serverSocket.EndReceiveFrom(iar, ref _receiveEp);
                    if (_useSourceOrClientIp)
                    {
                        _receiveIpString = ((IPEndPoint) _receiveEp).Address.ToString();
                        // Datagrams shorter than 12 bytes skip the source check and are delivered.
                        if (length >= 12)
                        {
                            // Only one byte is compared, so only _sourceId values from 0 to 255
                            // can ever match. Example: with _sourceId 5, a datagram whose byte 8
                            // is 5 is delivered, and one with 6 is dropped.
                            if (_byteData[8] != _sourceId)
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        _receiveIpString = ((IPEndPoint) _receiveEp).Address.ToString();
                        // With no client set, the first non-empty datagram's sender becomes the
                        // client; after that, only datagrams from that address pass.
                        if (_clientIp == null && _receiveIpString != null && length > 0)
                        {
                            // login
                            _clientIp = _receiveIpString;
                        }

                        // An early return inside the try still runs the finally block, so the next
                        // receive is posted.
                        if (string.IsNullOrEmpty(_clientIp) || _receiveIpString != _clientIp)
                        {
                            return;
                        }
                    }

                    // Copied because _byteData is reused by the next receive, and each subscriber
                    // gets its own array.
                    var message = new byte[length];
                    Buffer.BlockCopy(_byteData, 0, message, 0, length);
                    NewPacket?.Invoke(this, new PacketArgs()
                    {
                        Ip        = _receiveIpString,
                        RtpPacket = message
                    });
                }
            }
            catch (SocketException se)
            {
                // A UDP ConnectionReset, as Windows reports after an earlier send got an ICMP
                // port-unreachable, and MessageSize, for a datagram larger than the buffer, only
                // log and keep the socket.
                if (se.SocketErrorCode == SocketError.ConnectionReset || se.SocketErrorCode == SocketError.MessageSize)
                {
                    Console.ForegroundColor = ConsoleColor.DarkRed;
                    Console.WriteLine("[R] UdpSocketIn Ingored error: {0} - {1}", (int) se.SocketErrorCode, se.ToString());
                    Console.ResetColor();
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[R] UdpSocketIn Alert error: {0} - {1}", (int) se.SocketErrorCode, se.ToString());
                    Console.ResetColor();

                    if (_serverSocket == null)
                    {
                        return;
                    }
                    // Other socket errors replace the socket with a new one bound to the same
                    // _port; the finally block then posts the receive on the new socket.
                    _serverSocket.Close();
                    EndPoint endPoint = new IPEndPoint(IPAddress.Any, _port);
                    _serverSocket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _serverSocket.ReceiveBufferSize = _SizeBuffer;
                    _serverSocket.Bind(endPoint);
                }
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[R] UdpSocketIn Fatal error: {0}", e.ToString());
                Console.ResetColor();

                // Any other exception triggers the same close-and-rebind recovery, unless Stop has
                // already nulled the socket.
                if (_serverSocket == null)
                {
                    return;
                }
                _serverSocket.Close();
                EndPoint endPoint = new IPEndPoint(IPAddress.Any, _port);
                _serverSocket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                _serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _serverSocket.ReceiveBufferSize = _SizeBuffer;
                _serverSocket.Bind(endPoint);
            }
            finally
            {
                if (_serverSocket != null)
                {
                    // The receive is posted on whichever socket is current, original or rebuilt.
                    EndPoint   endPoint = new IPEndPoint(IPAddress.Any, _port);
                    _serverSocket.BeginReceiveFrom(_byteData, 0, _byteData.Length, SocketFlags.None, ref endPoint,
                                                   Received, endPoint);
                }
            }
        }

        /// <summary>
        /// For send request alive
        /// </summary>
        /// <param name="bytes">Packet (Command for send)</param>
        /// <param name="ip">EndPoint IP</param>
        /// <param name="port">EndPoint Port</param>
        /// <returns>If error return false</returns>
        public override bool Send(byte[] bytes, string ip = null, int port = 0)
        {
            try
            {
                // Needs an explicit ip and a non-zero port; a parse failure or a missing socket
                // also returns false. Sending from the bound socket makes replies come from the
                // receive port.
                if (ip == null || port==0)
                {
                    return false;
                }
                EndPoint endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                _serverSocket.SendTo(bytes, endPoint);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        #region Variables

        /// <summary>
        /// RTP Server
        /// </summary>
        private Socket _serverSocket;
        /// <summary>
        /// 65536 bytes holds the largest possible UDP payload; the buffer is shared by all receives
        /// and guarded by _locker.
        /// </summary>
        private readonly byte[] _byteData = new byte[65536];
        /// <summary>
        /// Applied at Start and at every rebind in Received.
        /// </summary>
        private int _SizeBuffer = 1048576;//1048576 1mb
        /// <summary>
        /// Overwritten with the sender on each EndReceiveFrom and read only under _locker.
        /// </summary>
        private EndPoint _receiveEp = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// Locker
        /// </summary>
        private readonly object _locker;

        /// <summary>
        /// Receive port for connect
        /// </summary>
        private int _port;

        /// <summary>
        /// Client IP addr for selecting packet for one client if not "use_source_or_clientip"
        /// </summary>
        private string _clientIp;

        /// <summary>
        /// Source for selecting for client if "use_source_or_clientip"
        /// </summary>
        private int _sourceId;

        /// <summary>
        /// "use_source_or_clientip"
        /// </summary>
        private bool _useSourceOrClientIp;
        /// <summary>
        /// "_receiveEp.Address.ToString()"
        /// </summary>
        private string _receiveIpString;
        #endregion

    }
}
