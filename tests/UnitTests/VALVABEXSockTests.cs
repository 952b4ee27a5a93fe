/*
 * Tests the TCP wrapper against a loopback TcpListener. The tests cover connecting, sending a
 * given number of bytes and receiving whatever the peer wrote. They check that receive gives null
 * both on timeout and after the peer closes. Connect must fail on a bad address, on port 0 and
 * when nothing listens. The internet check must succeed for localhost and fail for a name that
 * cannot resolve.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VALVABEX.Com;
using Xunit;

public class VALVABEXSockTests
{
    [Fact]
    public void ConnectSendReceiveAndClose()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var sock = new VALVABEXSock();
        Assert.False(sock.isConnected);
        Assert.True(sock.Connect("127.0.0.1", port));
        using var peer = listener.AcceptTcpClient();
        Assert.True(sock.isConnected);

        string err = "";
        // A length of 4 sends only the first four of the five bytes, so the peer reads "ping".
        Assert.True(sock.SendPacket(Encoding.ASCII.GetBytes("ping!"), 4, ref err));
        var buf = new byte[16];
        Assert.Equal(4, peer.GetStream().Read(buf, 0, 16));
        Assert.Equal("ping", Encoding.ASCII.GetString(buf, 0, 4));

        peer.GetStream().Write(Encoding.ASCII.GetBytes("pong"));
        int len = 0;
        // ReceivePacket returns the bytes that arrived and sets len to their count.
        Assert.Equal("pong", Encoding.ASCII.GetString(sock.ReceivePacket(ref len)));
        Assert.Equal(4, len);

        sock.Close();
        Assert.False(sock.isConnected);
        // Once the socket is closed, isConnected is false and SendPacket fails.
        Assert.False(sock.SendPacket(buf, 1, ref err));
        listener.Stop();
    }

    [Fact]
    public void ReceiveGivesNullOnTimeoutAndOnPeerClose()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A short Timeout makes ReceivePacket give up quickly when the peer sends nothing.
        using var sock = new VALVABEXSock { Timeout = 200 };
        Assert.True(sock.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        var peer = listener.AcceptTcpClient();
        int len = 0;
        Assert.Null(sock.ReceivePacket(ref len));
        peer.Close();
        // The peer has closed now, and that also yields null instead of data.
        Assert.Null(sock.ReceivePacket(ref len));
        listener.Stop();
    }

    [Fact]
    public void ConnectRefusesBadAddressPortAndNoListener()
    {
        using var sock = new VALVABEXSock();
        Assert.False(sock.Connect("not an address", 80));
        // Port 0 is refused, and so is a port whose listener has already been stopped.
        Assert.False(sock.Connect("127.0.0.1", 0));
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Assert.False(sock.Connect("127.0.0.1", port));
    }

    [Fact]
    public void InternetCheckResolvesLocalhostOnly()
    {
        Assert.True(VALVABEXSock.CheckForInternetConnection("localhost"));
        // Names under .invalid never resolve, so this check must report false.
        Assert.False(VALVABEXSock.CheckForInternetConnection("no-such-host.invalid"));
    }
}
