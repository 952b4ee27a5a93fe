/*
 * Wraps one IPv4 TCP socket: Connect parses the address, creates the socket with the current
 * Timeout as its receive limit, binds it locally and waits at most five seconds to connect.
 * SendPacket and ReceivePacket both read the shared sock field through isConnected, and Close or
 * Dispose releases it. Timeout changes reach only sockets made by later Connect calls. A separate
 * static method reports whether a host name resolves.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace VALVABEX.Com
{
    public class VALVABEXSock : IDisposable
    {
        /// <summary>
        /// One ReceivePacket call returns at most this many bytes; any further data stays queued
        /// for the next call.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 2048;
        private Socket sock;
        private IPAddress addr;
        int port;
        private IPEndPoint localEP;
        public VALVABEXSock()
        {
            sock = null;
            // IPAddress.Any with port 0 lets the system pick the local address and an ephemeral
            // port when Connect binds.
            localEP = new IPEndPoint(IPAddress.Any, 0);
            // Receive timeout in milliseconds.
            Timeout = 2000;
        }

        public void Dispose()
        {
            if (sock != null)
            {
                sock.Dispose();
            }
        }

        public bool Connect(string IP_Address, int IP_Port)
        {
            if (!IPAddress.TryParse(IP_Address, out addr))
            {
                return false;
            }
            if (IP_Port <= 0)
            {
                return false;
            }
            port = IP_Port;
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (sock == null)
            {
                return false;
            }
            sock.ReceiveTimeout = Timeout;
            IPEndPoint rmtEP = new IPEndPoint(addr, port);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            try
            {
                sock.Bind(localEP);
                if (!SockConnect(sock, rmtEP, new TimeSpan(0, 0, 5)))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        private static bool SockConnect(Socket socket, EndPoint endpoint, TimeSpan timeout)
        {
            IAsyncResult asyncresult = socket.BeginConnect(endpoint, null, null);
            // EndConnect throws if the attempt failed, and Connect's catch turns that into false.
            if (asyncresult.AsyncWaitHandle.WaitOne(timeout, true))
            {
                socket.EndConnect(asyncresult);
                return true;
            }
            else
            {
                socket.Close();
                return false;
            }
        }

        public void Close()
        {
            if (sock != null)
            {
                sock.Close();
                sock = null;
            }
        }

        public bool isConnected
        {
            get
            {
                if (sock == null)
                {
                    return false;
                }
                // Connected reflects the last socket operation, so a dropped peer can still read
                // as true until a send or receive fails.
                return sock.Connected;
            }
        }

        public bool SendPacket(byte[] Buffer, int DataLen, ref string err)
        {
            if (!isConnected)
            {
                return false;
            }
            try
            {
                sock.Send(Buffer, DataLen, SocketFlags.None);
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
            return true;
        }

        public byte[] ReceivePacket(ref int DataLen)
        {
            if (!isConnected)
            {
                return null;
            }
            var Buffer = new byte[MAX_BUFFER_SIZE];
            try
            {
                // Receive blocks up to ReceiveTimeout, and a timeout throws and yields null like
                // any other error.
                DataLen = sock.Receive(Buffer);
            }
            catch
            {
                return null;
            }
            // Receive returns 0 when the peer closes the connection; reading 37 bytes gives a
            // 37-byte array after the resize.
            if (DataLen <= 0)
            {
                return null;
            }
            Array.Resize(ref Buffer, DataLen);
            return Buffer;
        }

        public static bool CheckForInternetConnection(string serverDomain)
        {
            try
            {
                // Any resolution failure returns false, not only a lack of connectivity.
                Dns.GetHostEntry(serverDomain);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public int Timeout
        {
            get;
            set;
        }
    }
}
