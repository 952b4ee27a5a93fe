/*
 * Tests the WebSocket server with a standard ClientWebSocket and with a raw TCP client that writes
 * frames by hand. A fixture starts the server and queues every event it raises as a text line, so
 * each test can assert events in order. The tests cover the handshake, the decoding of 7-, 16- and
 * 64-bit payload lengths, masking, partial and combined frames, the error paths, the server's
 * ping, and the server ending after its one client closes or drops.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WsSharpServer;
using Xunit;

public class WebSockServerTests
{
    /// <summary>
    /// Binds to port 0 to get a free port from the system, then releases it so the server can bind
    /// it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // A started server with its events recorded.
    class Fixture : IDisposable
    {
        public WebSockServer Server;
        public int Port = FreePort();
        /// <summary>
        /// Events raised on server threads are queued here; Next takes them in the order they were
        /// raised.
        /// </summary>
        public BlockingCollection<string> Events = new BlockingCollection<string>();
        public Fixture()
        {
            // The handlers are attached before Start, so the connect event cannot be raised before
            // anyone is listening for it.
            Server = new WebSockServer("127.0.0.1", Port);
            Server.OnHostConnected += (s, e) => Events.Add("connected " + e.Address + ":" + e.Port);
            Server.OnHostDisconnected += (s, e) => Events.Add("disconnected " + e.Address);
            Server.OnReceiveData += (s, e) => Events.Add("data " + e.OpCode + " " + e.StringData);
            Server.OnException += (s, e) => Events.Add("exception " + e.Message);
            Server.Start();
        }
        public string Next()
        {
            // Waits up to 5 seconds for the next event and fails the test with "no event" if none
            // arrives.
            Assert.True(Events.TryTake(out string ev, 5000), "no event");
            return ev;
        }
        public void Dispose() { Server.Stop(); Server.Dispose(); }
    }

    // A raw TCP client that does the handshake by hand, to send frames the server must decode.
    static NetworkStream RawHandshake(Fixture f, out string reply)
    {
        // Sends the HTTP upgrade request by hand and reads one reply, leaving the stream open for
        // raw frames.
        var tcp = new TcpClient("127.0.0.1", f.Port);
        var s = tcp.GetStream();
        byte[] req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
            + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
        s.Write(req, 0, req.Length);
        var buf = new byte[1024];
        s.ReadTimeout = 5000;
        int n = s.Read(buf, 0, buf.Length);
        reply = Encoding.ASCII.GetString(buf, 0, n);
        return s;
    }

    /// <summary>
    /// Builds a client frame with FIN set and the given opcode, masked as client frames must be;
    /// lengthCode picks the 7-bit, 16-bit (126) or 64-bit (127) length form.
    /// </summary>
    static byte[] MaskedFrame(byte opcode, byte[] payload, int lengthCode)
    {
        var frame = new System.Collections.Generic.List<byte> { (byte)(0x80 | opcode) };
        if (lengthCode == 126)
        {
            // 0x80 is the mask bit; 126 is followed by a 16-bit big-endian length, so 300 becomes
            // 0x01 0x2C.
            frame.Add(0x80 | 126);
            frame.Add((byte)(payload.Length >> 8)); frame.Add((byte)payload.Length);
        }
        else if (lengthCode == 127)
        {
            frame.Add(0x80 | 127);
            // The 64-bit length is written most significant byte first.
            for (int i = 7; i >= 0; i--) frame.Add((byte)((long)payload.Length >> (8 * i)));
        }
        else frame.Add((byte)(0x80 | payload.Length));
        // Each payload byte is XORed with mask[i % 4], so byte 0 is XORed with 1, byte 1 with 2,
        // and so on.
        byte[] mask = { 1, 2, 3, 4 };
        frame.AddRange(mask);
        for (int i = 0; i < payload.Length; i++) frame.Add((byte)(payload[i] ^ mask[i % 4]));
        return frame.ToArray();
    }

    [Fact]
    public void ClientExchangesTextAndCloseEndsTheServer()
    {
        using var f = new Fixture();
        // Echoes each text message back through BuildResponse with masking off, because a client
        // rejects masked frames from a server.
        f.Server.OnReceiveData += (s, e) => { if (e.OpCode == WebSockServer.WS_OPCODE_TEXT) f.Server.SendData(f.Server.BuildResponse("echo " + e.StringData, false)); };
        using var client = new ClientWebSocket();
        client.ConnectAsync(new Uri("ws://127.0.0.1:" + f.Port + "/"), CancellationToken.None).Wait(5000);
        Assert.Equal(WebSocketState.Open, client.State);
        Assert.StartsWith("connected 127.0.0.1:", f.Next());

        client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        // The "1" is the text opcode.
        Assert.Equal("data 1 hello", f.Next());
        var buf = new byte[70000];
        var r = client.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
        Assert.Equal("echo hello", Encoding.UTF8.GetString(buf, 0, r.Count));
        // replies past 125 bytes carry the 16-bit extended length
        string longText = new string('t', 300);
        client.SendAsync(Encoding.UTF8.GetBytes(longText), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        Assert.Equal("data 1 " + longText, f.Next());
        r = client.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
        Assert.True(r.EndOfMessage);
        Assert.Equal("echo " + longText, Encoding.UTF8.GetString(buf, 0, r.Count));

        // The server serves one client: after that client's close frame it reports the disconnect
        // and isAlive turns false.
        client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
        Assert.Equal("disconnected 127.0.0.1", f.Next());
        SpinWait.SpinUntil(() => !f.Server.isAlive, 5000);
        Assert.False(f.Server.isAlive);
    }

    [Fact]
    public void HandshakeAnswersWithTheAcceptKey()
    {
        using var f = new Fixture();
        using var s = RawHandshake(f, out string reply);
        Assert.StartsWith("HTTP/1.1 101 Switching Protocols", reply);
        // The reply must carry exactly these headers in this order, with the accept value fixed
        // for the key sent in RawHandshake.
        Assert.Contains("Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n"
            + "Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n\r\n", reply);
    }

    [Fact]
    public void ExtendedLengthsAreDecoded()
    {
        using var f = new Fixture();
        using var s = RawHandshake(f, out _);
        // Takes the connect event off the queue, so the next events are the data events.
        f.Next();
        string medium = new string('m', 300);
        byte[] frame = MaskedFrame(1, Encoding.ASCII.GetBytes(medium), 126);
        s.Write(frame, 0, frame.Length);
        Assert.Equal("data 1 " + medium, f.Next());
        string large = new string('L', 200);
        // The 64-bit form is used for only 200 bytes, so the server must accept a length longer
        // than it needs to be.
        frame = MaskedFrame(1, Encoding.ASCII.GetBytes(large), 127);
        s.Write(frame, 0, frame.Length);
        Assert.Equal("data 1 " + large, f.Next());
    }

    [Fact]
    public void BuiltFramesCarryTheExtendedLength()
    {
        // BuildResponse only builds bytes, so the server is never started here.
        using var server = new WebSockServer("127.0.0.1", FreePort());
        byte[] data = new byte[70000];
        byte[] frame = server.BuildResponse(data, false);
        // 0x82 is FIN plus opcode 2 (binary); 0x7F means no mask and a 64-bit length; 70000 =
        // 0x011170, so the header is 2 + 8 = 10 bytes.
        Assert.Equal(new byte[] { 0x82, 0x7F, 0, 0, 0, 0, 0, 1, 0x11, 0x70 }, frame[..10]);
        Assert.Equal(10 + data.Length, frame.Length);
        frame = server.BuildResponse(new string('a', 300), true);
        // 0x81 is FIN plus text; 0xFE is the mask bit plus 126; 0x012C = 300; passing true adds a
        // 4-byte mask at bytes 4–7, so the payload starts at byte 8.
        Assert.Equal(new byte[] { 0x81, 0xFE, 0x01, 0x2C }, frame[..4]);
        Assert.Equal(8 + 300, frame.Length);
        Assert.Equal((byte)('a' ^ frame[4]), frame[8]);
    }

    [Fact]
    public void BinaryShortAndControlFramesAreReported()
    {
        using var f = new Fixture();
        using var s = RawHandshake(f, out _);
        f.Next();
        byte[] frame = MaskedFrame(2, new byte[] { 1, 2, 3 }, 0);
        s.Write(frame, 0, frame.Length);
        // A binary frame is not decoded; it raises an exception event instead.
        Assert.Equal("exception Binary Data not implemented yet", f.Next());
        frame = new byte[] { 0x81, 0x01, (byte)'a' };   // text frame without a mask
        s.Write(frame, 0, frame.Length);
        Assert.Equal("exception Invalid Data", f.Next());
        // a frame split across two writes is decoded once whole
        frame = MaskedFrame(1, Encoding.ASCII.GetBytes("split"), 0);
        // The first write carries only the 2-byte header and half of the mask, and the sleep gives
        // the server time to receive that part alone.
        s.Write(frame, 0, 4);
        Thread.Sleep(300);
        s.Write(frame, 4, frame.Length - 4);
        Assert.Equal("data 1 split", f.Next());
        // two frames in one write are both handled
        frame = MaskedFrame(9, new byte[0], 0).Concat(MaskedFrame(10, new byte[0], 0)).ToArray();
        s.Write(frame, 0, frame.Length);
        Assert.Equal("data 9 ", f.Next());
        Assert.Equal("data 10 ", f.Next());
    }

    [Fact]
    public void PingIsSentAndStopEndsTheClientThread()
    {
        using var f = new Fixture();
        using var s = RawHandshake(f, out _);
        f.Next();
        var buf = new byte[2];
        s.ReadTimeout = 5000;
        // 0x89 0x00 is FIN plus opcode 9 (ping), with no mask and no payload.
        Assert.Equal(2, s.Read(buf, 0, 2));
        Assert.Equal(new byte[] { 0x89, 0x00 }, buf);

        // Stop ends the client thread, which closes the connection
        f.Server.Stop();
        // Reads until the stream reports 0 bytes, which means the server has closed the
        // connection.
        while (s.Read(buf, 0, 2) > 0) { }
        byte[] frame = MaskedFrame(1, Encoding.ASCII.GetBytes("late"), 0);
        s.Write(frame, 0, frame.Length);
        // With the client thread ended, the late frame raises no event within a second.
        Assert.False(f.Events.TryTake(out _, 1000));
    }

    [Fact]
    public void DisposingBeforeAnyClientConnectsEndsQuietly()
    {
        // Stop and Dispose must end the server while it is still waiting for a client.
        var f = new Fixture();
        f.Dispose();
        Thread.Sleep(500);   // an exception on the client thread would end the test run here
    }

    [Fact]
    public void PeerDroppingWithoutCloseFrameEndsTheServer()
    {
        using var f = new Fixture();
        var s = RawHandshake(f, out _);
        f.Next();
        // Drops the connection without sending a close frame; the server must still report the
        // disconnect and stop.
        s.Socket.Close();
        Assert.Equal("disconnected 127.0.0.1", f.Next());
        SpinWait.SpinUntil(() => !f.Server.isAlive, 5000);
        Assert.False(f.Server.isAlive);
    }
}
