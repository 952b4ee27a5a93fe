// Example: VALVABEXSock talks to a local echo listener.
// Usage: dotnet run --project 002_VALVABEXCom/example [address] [port]   (defaults 127.0.0.1 and a free port)
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VALVABEX.Com;

string address = args.Length > 0 ? args[0] : "127.0.0.1";
// Port 0 lets the system choose a free port.
var listener = new TcpListener(IPAddress.Parse(address), args.Length > 1 ? int.Parse(args[1]) : 0);
listener.Start();
// Reads back the port actually bound, so the client connects to it.
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
// A background thread accepts one client, reads once and echoes the text with a prefix. Being a
// background thread, it doesn't keep the process alive.
new Thread(() =>
{
    using var peer = listener.AcceptTcpClient();
    var buf = new byte[2048];
    int n = peer.GetStream().Read(buf, 0, buf.Length);
    peer.GetStream().Write(Encoding.ASCII.GetBytes("echo: " + Encoding.ASCII.GetString(buf, 0, n)));
}) { IsBackground = true }.Start();

using var sock = new VALVABEXSock();
Console.WriteLine("Connect {0}:{1} -> {2}", address, port, sock.Connect(address, port));
string err = "";
byte[] packet = Encoding.ASCII.GetBytes("hello");
Console.WriteLine("Sent \"hello\" -> {0}", sock.SendPacket(packet, packet.Length, ref err));
int len = 0;
byte[] reply = sock.ReceivePacket(ref len);
// The output guards against a null reply.
Console.WriteLine("Received {0} bytes: \"{1}\"", len, reply == null ? "(none)" : Encoding.ASCII.GetString(reply));
Console.WriteLine("isConnected: {0}", sock.isConnected);
sock.Close();
listener.Stop();
