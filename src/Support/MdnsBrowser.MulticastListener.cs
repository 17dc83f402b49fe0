/*
 * The socket part of MdnsBrowser.MulticastListener: one UDP socket per local IPv4 address that sends
 * the browser's questions out of that address's interface and receives the answers sent back to it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support;

public partial class MdnsBrowser
{
    private sealed partial class MulticastListener
    {
        /// <summary>
        /// Opens a socket on address:0 whose multicast leaves through that address's interface with
        /// TTL 255; null (reported to the owner) when it cannot be opened.
        /// </summary>
        internal static MulticastListener Create(IPAddress address, MdnsBrowser owner)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(address, 0));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                return new MulticastListener(socket, address, owner);
            }
            catch (Exception e)
            {
                socket.Close();
                owner.onException?.Invoke($"MulticastListener {address}", e);
                return null;
            }
        }

        internal void Send(byte[] data, IPEndPoint destination)
        {
            try
            {
                _socket.SendTo(data, destination);
            }
            catch (Exception e)
            {
                _owner.onException?.Invoke($"MulticastListener {_address} send", e);
            }
        }

        /// <summary>
        /// Hands each datagram to the owner until Dispose closes the socket.
        /// </summary>
        private void Run()
        {
            byte[] buffer = new byte[9000];
            while (_running)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = _socket.ReceiveFrom(buffer, ref from);
                    _owner.OnData((IPEndPoint)from, buffer.Take(n).ToArray());
                }
                catch (Exception e)
                {
                    if (_running)
                        _owner.onException?.Invoke($"MulticastListener {_address} receive", e);
                }
            }
        }
    }
}
