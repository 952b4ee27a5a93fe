// Example: a WebSockServer on loopback answers one ClientWebSocket.
// Usage: dotnet run --project 005_WsSharpServer/example [address] [port]   (defaults 127.0.0.1 and 8181)
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WsSharpServer;

string address = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 8181;
// Signalled by the disconnect handler, so the program can wait for the server to see the close.
var disconnected = new ManualResetEventSlim();
var server = new WebSockServer(address, port);
server.OnHostConnected += (s, e) => Console.WriteLine("Server: host connected from {0}:{1}", e.Address, e.Port);
server.OnHostDisconnected += (s, e) => { Console.WriteLine("Server: host disconnected"); disconnected.Set(); };
server.OnReceiveData += (s, e) =>
{
    Console.WriteLine("Server: received \"{0}\"", e.StringData);
    // Each message is answered through the same server, with the received text prefixed by "echo:
    // ".
    server.SendData(server.BuildResponse("echo: " + e.StringData, false));
};
server.Start();

using var client = new ClientWebSocket();
client.ConnectAsync(new Uri($"ws://{address}:{port}/"), CancellationToken.None).Wait();
// The async calls are waited on synchronously, so each step completes before the next.
client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
var buf = new byte[256];
// A single receive into a 256-byte buffer; only r.Count bytes are decoded.
var r = client.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
Console.WriteLine("Client: received \"{0}\"", Encoding.UTF8.GetString(buf, 0, r.Count));
client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait();
// Waits at most 5 seconds for the server's disconnect, then disposes the server either way.
disconnected.Wait(5000);
server.Dispose();
