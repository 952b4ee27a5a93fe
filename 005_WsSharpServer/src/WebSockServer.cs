/*
 * Runs a minimal WebSocket server on a TcpListener: Start begins listening and launches a thread
 * that accepts one client and loops until isAlive goes false. Incoming bytes pile up in a buffer,
 * and TakeMessage cuts one whole handshake or frame from it at a time. A GET request gets the 101
 * upgrade reply, and other frames are dispatched by opcode to the OnReceiveData, OnException and
 * OnHostDisconnected events. A timer raises the SendPing flag every two seconds, and the client
 * thread sends a ping on its next pass. The accepted client's stream sits in a shared field, so
 * SendData writes to the last accepted client and does nothing before one connects.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Timers;

namespace WsSharpServer
{
    public class WebSockServer : IDisposable
    {
        public string       ipAddress   { get; private set; }
        public int          ipPort      { get; private set; }
        /// <summary>
        /// Start sets isAlive and Stop clears it; the client thread's loop runs while it is true,
        /// and Stop is called from that thread's disconnect paths as well as by outside callers.
        /// </summary>
        public bool         isAlive     { get; private set; }

        public delegate void HostConnectedHandler(object sender, ConnectEventArgs args);
        public delegate void HostDisconnectedHandler(object sender, ConnectEventArgs args);
        public delegate void ExceptionHandler(object sender, Exception args);
        public delegate void ReceiveDataHandler(object sender, WebSockEventArgs args); 

        public event HostConnectedHandler    OnHostConnected;
        public event HostDisconnectedHandler OnHostDisconnected;
        public event ExceptionHandler        OnException;
        public event ReceiveDataHandler      OnReceiveData;

        private TcpListener server;
        private System.Timers.Timer pingTimer; // PING/PONG TIMER

        /// <summary>
        /// Raised by the timer's Elapsed handler on a timer thread and lowered by the client thread
        /// once it sends a ping, so several ticks before the client thread looks still give one
        /// ping.
        /// </summary>
        private bool    SendPing = false;
        private const int WS_STATUS_TIMEOUT = 3000;

        public const  int WS_OPCODE_CONTINUATION = 0x0;
        public const  int WS_OPCODE_TEXT         = 0x1;
        public const  int WS_OPCODE_BINARY       = 0x2;
        public const  int WS_OPCODE_CLOSE        = 0x8;
        public const  int WS_OPCODE_PING         = 0x9;
        public const  int WS_OPCODE_PONG         = 0xA;

        /// <summary>
        /// Both are the top bit, but FIN applies to the first frame byte and MASK to the second.
        /// </summary>
        private const  int WS_FIN    = 0x80;
        private const  int WS_MASK   = 0x80;

        /// <summary>
        /// These values of the 7-bit length field mean 2 or 8 extended length bytes follow; 0x7F
        /// also serves as the mask that pulls out that 7-bit field.
        /// </summary>
        private const  int WS_PAYLOAD_LENGTH_16  = 0x7E;
        private const  int WS_PAYLOAD_LENGTH_63  = 0x7F;

        /// <summary>
        /// Stream of the most recently accepted client, shared by SendData and the client thread,
        /// and null until a client is accepted.
        /// </summary>
        NetworkStream stream;

        private List<Thread> thList = new List<Thread>();

        /// <summary>
        /// The address must be a literal IP, since IPAddress.Parse throws on a host name.
        /// </summary>
        public WebSockServer(string address, int port)
        {
            ipAddress   = address;
            ipPort      = port;

            // Init server
            server = new TcpListener( IPAddress.Parse(ipAddress), port );

            // Init Timer
            pingTimer           = new System.Timers.Timer();
            pingTimer.Elapsed   += new ElapsedEventHandler( OnTimedEvent );
            // The interval is in milliseconds, so once Start enables the timer a ping is requested
            // every two seconds.
            pingTimer.Interval  = 2000;
        }

        // IDisposable implementation
        public void Dispose()
        {
            // Stopping the listener makes a pending AcceptTcpClient in ClientTh throw
            // SocketException, which ends that thread.
            if (server != null)
            {
                server.Stop();
            }
            server = null;
            pingTimer.Dispose();
        }

        public void Start()
        {   
            // Set before the thread starts so that its loop doesn't exit at once.
            isAlive = true;
            // Start Listeneing
            server.Start();
            
            // Start Client thread
            Thread th = new Thread(ClientTh);
            th.Start();

            thList.Add( th );

            // Start ping timer
            pingTimer.Enabled = true;
        }
        /// <summary>
        /// Neither the listener nor the client is closed here; the client thread sees isAlive false
        /// on its next pass and closes the client, while a thread still blocked in AcceptTcpClient
        /// keeps waiting until Dispose stops the listener.
        /// </summary>
        public void Stop()
        {
            pingTimer.Enabled   = false;
            isAlive             = false;
        }

        public void SendData(byte[] dataToSend)
        {
            // Null or empty data is ignored, as is any call made before a client has been
            // accepted.
            if (stream != null && dataToSend != null && dataToSend.Length > 0)
            {
                stream.Write(dataToSend, 0, dataToSend.Length);
            }
        }

        // Build WebSocket Message
        public byte[] BuildResponse(byte[] bData, bool bMask)
        {
            // Builds one final binary frame (0x82 is FIN plus opcode 2). With bMask the length
            // byte gets the mask bit and the payload is XORed with a fresh random 4-byte key, byte
            // j with key byte j % 4. Example: 300 bytes unmasked gives 0x82, 0x7E, 0x01, 0x2C and
            // then the data, 304 bytes in all.
            byte[] response;
            byte[] mask = new byte[4];
            byte FIN    = 0x82;
            byte PayLen;
            if (bMask == true)
            {
                // The size is two header bytes, 0, 2 or 8 extended length bytes, four key bytes
                // and the payload.
                response = new byte[bData.Length + 1 + 1 + ExtendedLengthSize(bData.Length) + 4];
                RandomNumberGenerator randomeSeed = RandomNumberGenerator.Create();
                randomeSeed.GetBytes(mask);
                PayLen = (byte)(WS_MASK | LengthCode(bData.Length));
                int index = 0;

                response[index++] = FIN;
                response[index++] = PayLen;
                index = PutExtendedLength(response, index, bData.Length);
                for (int m = 0; m < 4; m++)
                {
                    response[index++] = mask[m];
                }
                for (int j = 0; j < bData.Length; j++)
                {
                    response[index++] = (byte)(bData[j] ^ mask[j % 4]);
                }
            }
            else
            {
                response = new byte[bData.Length + 1 + 1 + ExtendedLengthSize(bData.Length)];
                PayLen = (byte)LengthCode(bData.Length);
                int index = 0;

                response[index++] = FIN;
                response[index++] = PayLen;
                index = PutExtendedLength(response, index, bData.Length);
                for (int j = 0; j < bData.Length; j++)
                {
                    response[index++] = bData[j];
                }
            }

            return response;
        }
        /// <summary>
        /// Same layout as the byte overload, but the string is UTF-8 encoded first and the first
        /// byte is 0x81, a final text frame; lengths count encoded bytes, so "é" counts as two.
        /// </summary>
        public byte[] BuildResponse(string sData, bool bMask)
        {
            byte[] response;
            byte[] mask = new byte[4];
            byte[] bData;
            bData = Encoding.UTF8.GetBytes(sData);
            byte FIN = 0x81;
            byte PayLen;
            if (bMask == true)
            {
                response = new byte[bData.Length + 1 + 1 + ExtendedLengthSize(bData.Length) + 4];
                RandomNumberGenerator randomeSeed = RandomNumberGenerator.Create();
                randomeSeed.GetBytes(mask);
                PayLen = (byte)(WS_MASK | LengthCode(bData.Length));
                int index = 0;

                response[index++] = FIN;
                response[index++] = PayLen;
                index = PutExtendedLength(response, index, bData.Length);
                for (int m = 0; m < 4; m++)
                {
                    response[index++] = mask[m];
                }
                for (int j = 0; j < bData.Length; j++)
                {
                    response[index++] = (byte)(bData[j] ^ mask[j % 4]);
                }
            }
            else
            {
                response = new byte[bData.Length + 1 + 1 + ExtendedLengthSize(bData.Length)];
                PayLen = (byte)LengthCode(bData.Length);
                int index = 0;

                response[index++] = FIN;
                response[index++] = PayLen;
                index = PutExtendedLength(response, index, bData.Length);
                for (int j = 0; j < bData.Length; j++)
                {
                    response[index++] = bData[j];
                }
            }

            return response;
        }

        // Bytes of the extended payload length: none up to 125, 2 up to 65535, else 8
        private static int ExtendedLengthSize(int length)
        {
            return length > 0xFFFF ? 8 : length > 125 ? 2 : 0;
        }
        // 7-bit payload length field: the length, or the code of the extended length that follows
        private static int LengthCode(int length)
        {
            // Example: 100 gives 100, 200 gives 0x7E with two extended bytes, and 70000 gives 0x7F
            // with eight.
            return length > 0xFFFF ? WS_PAYLOAD_LENGTH_63 : length > 125 ? WS_PAYLOAD_LENGTH_16 : length;
        }
        // Writes the extended payload length (big-endian) at index; returns the index after it
        private static int PutExtendedLength(byte[] response, int index, int length)
        {
            for (int b = ExtendedLengthSize(length) - 1; b >= 0; b--)
            {
                // b counts down so the most significant byte comes first: for 300 in two bytes, b
                // = 1 writes 300 >> 8 = 1 and b = 0 writes 0x2C through the byte cast. The long
                // cast lets the 8-byte form shift by up to 56 bits, where an int shift count would
                // wrap at 32.
                response[index++] = (byte)((long)length >> (8 * b));
            }
            return index;
        }

        public byte[] BuildPing()
        {
            // A two-byte control frame: 0x89 is FIN plus the ping opcode, and a zero length byte
            // means no payload and no mask key.
            byte[] response = new byte[2];
            byte PayLen     = 0x00;
            byte OPCODE     = 0x89;
            int index = 0;

            response[index++] = OPCODE;
            response[index++] = PayLen;

            return response;
        }
        public byte[] BuildPong()
        {
            // Same shape as BuildPing, with 0x8A, FIN plus the pong opcode.
            byte[] response = new byte[2];
            byte PayLen     = 0x00;
            byte OPCODE     = 0x8A;
            int index = 0;

            response[index++] = OPCODE;
            response[index++] = PayLen;

            return response;
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Only the flag is raised here; the ping itself is written by the client thread's
            // loop.
            if (!SendPing) 
            {
                SendPing = true;
            }
        }

        //// Client Thread ////
        private void ClientTh()
        {
            // Runs on the thread Start launches: it accepts one client, then loops polling it,
            // appends whatever has arrived to received, and handles each whole message TakeMessage
            // returns. The loop ends when isAlive goes false, the peer goes away or a close frame
            // arrives.
            TcpClient client;
            try
            {
                client          = server.AcceptTcpClient();
            }
            catch (SocketException)
            {   // the listener was stopped before a client connected
                return;
            }
            // Storing the stream in the shared field is what lets SendData reach this client.
            stream              = client.GetStream();
            List<byte> received = new List<byte>();

            while (isAlive)
            {   
                if (SendPing)
                {
                    SendPing = false;
                    SendData(BuildPing());
                }
                // A zero timeout makes Poll return at once, so the loop keeps cycling and can send
                // pings between reads.
                if (client.Client.Poll(0, SelectMode.SelectRead))
                {
                    // Read data; readable with nothing to read means the peer has gone without a close frame
                    byte[] chunk = new byte[client.Available];
                    int read = chunk.Length > 0 ? stream.Read(chunk, 0, chunk.Length) : 0;
                    if (read == 0)
                    {
                        if (OnHostDisconnected != null)
                        {
                            OnHostDisconnected(this, new ConnectEventArgs(client.Client.RemoteEndPoint as IPEndPoint));
                        }
                        this.Stop();
                        break;
                    }
                    // Only the bytes actually read are kept, since Read may return fewer than
                    // Available reported.
                    received.AddRange(new ArraySegment<byte>(chunk, 0, read));
                }
                // Handle one whole handshake or frame at a time
                byte[] bytes = TakeMessage(received);
                // At most one message is taken per pass, so several buffered messages are handled
                // on later passes even when nothing new arrives.
                if (bytes != null)
                {
                    // Is Handshake?
                    byte[] response = CheckHandshakeAndRespond(bytes);
                    // A non-null response means the message began with GET; its 101 reply is
                    // written before OnHostConnected fires.
                    if (response != null)
                    {
                        stream.Write(response, 0, response.Length);

                        // Call On Host Connected
                        if (OnHostConnected != null)
                        {
                            OnHostConnected(this, new ConnectEventArgs(client.Client.RemoteEndPoint as IPEndPoint));
                        }
                    } 
                    else // Received Message
                    {
                        string message = null;
                        // Only the low four bits of the first byte are used, so the FIN bit
                        // doesn't change which case runs, and continuation frames (opcode 0) reach
                        // default.
                        byte type = this.DecodeType(bytes);

                        // Read Data
                        switch (type)
                        {
                            case WS_OPCODE_TEXT     :
                                // Null here means the frame is too short for the length it
                                // declares, which is reported as "Invalid Data".
                                message = DecodeMessage(bytes);
                                if (message != null)
                                {
                                    if (OnReceiveData != null)
                                    {
                                        OnReceiveData(this, new WebSockEventArgs(type, message));
                                    }    
                                }
                                else
                                {   // Report Exception
                                    if (OnException != null)
                                    {
                                        OnException(this, new Exception("Invalid Data"));
                                    }  
                                }
                                break;
                            case WS_OPCODE_BINARY   :
                                if (OnException != null)
                                {   // Report Exception
                                    OnException(this, new NotImplementedException("Binary Data not implemented yet"));
                                }
                                break;
                            case WS_OPCODE_CLOSE    :
                                // The event data is built before the client is closed, while its
                                // socket still gives the remote endpoint.
                                ConnectEventArgs evt = new ConnectEventArgs(client.Client.RemoteEndPoint as IPEndPoint);

                                // call disconnect
                                if (OnHostDisconnected != null)
                                {
                                    OnHostDisconnected(this, evt);
                                }

                                // close connection
                                client.Close();

                                // stop timers and threads
                                this.Stop();

                                // end this thread
                                return;

                            case WS_OPCODE_PING     :
                                // Pings and pongs are passed on with an empty string, so handlers
                                // tell them apart by OpCode.
                                if (OnReceiveData != null)
                                {
                                    OnReceiveData(this, new WebSockEventArgs(type, ""));
                                }
                                break;
                            case WS_OPCODE_PONG     :
                                if (OnReceiveData != null)
                                {
                                    OnReceiveData(this, new WebSockEventArgs(type, ""));
                                }
                                break;
                            default                 :
                                // Opcode 0 and the reserved opcodes end up here, and the frame is
                                // dropped.
                                System.Console.WriteLine("Received Unknown data");
                                break;
                        }
                    }
                }
            }
            // Reached when isAlive goes false or a read returns zero bytes; the close-frame path
            // closes the client itself and returns instead.
            client.Close();
        }

        // Takes the first whole handshake or frame out of the received bytes; null until all of it has arrived
        private static byte[] TakeMessage(List<byte> received)
        {
            // length stays -1 while the handshake's blank line or the frame's length bytes haven't
            // all arrived.
            long length = -1;
            // A leading 'G' marks the HTTP handshake; anything else is read as a frame header.
            if (received.Count > 0 && received[0] == 'G')
            {   // the handshake (GET ...) ends with an empty line
                // The whole buffer is decoded and searched on each call until the blank line
                // arrives; length then includes the four terminator bytes.
                int end = Encoding.ASCII.GetString(received.ToArray()).IndexOf("\r\n\r\n");
                length = end < 0 ? -1 : end + 4;
            }
            else if (received.Count >= 2)
            {
                int code = received[1] & WS_PAYLOAD_LENGTH_63;
                int extended = code == WS_PAYLOAD_LENGTH_63 ? 8 : code == WS_PAYLOAD_LENGTH_16 ? 2 : 0;
                if (received.Count >= 2 + extended)
                {
                    length = extended == 0 ? code : 0;
                    for (int b = 0; b < extended; b++)
                    {
                        length = (length << 8) | received[2 + b];
                    }
                    // Example: a masked text frame 0x81 0x85 has code 5 and no extended bytes, so
                    // length = 5 + 2 + 4 = 11; a masked 300-byte frame 0x81 0xFE 0x01 0x2C gives
                    // 300 + 2 + 2 + 4 = 308.
                    length += 2 + extended + ((received[1] & WS_MASK) != 0 ? 4 : 0);
                }
            }
            if (length < 0 || received.Count < length)
            {
                return null;
            }
            // The message is removed from the front, leaving any bytes after it for later calls.
            byte[] message = received.GetRange(0, (int)length).ToArray();
            received.RemoveRange(0, (int)length);
            return message;
        }

        /// <summary>
        /// Replies only when the text begins with GET and checks no other header. The accept value
        /// is the Base64 SHA-1 of the client's key with the standard's fixed GUID appended. The key
        /// regex's '.' stops at \n but not at \r, so the captured key ends with \r, which Trim
        /// removes; a request without the header yields an empty key.
        /// </summary>
        private byte[] CheckHandshakeAndRespond(byte[] bData)
        {
            // Parsing Request
            string s = System.Text.Encoding.UTF8.GetString(bData);

            if (new System.Text.RegularExpressions.Regex("^GET").IsMatch(s))
			{
				byte[] response = System.Text.Encoding.UTF8.GetBytes(
					"HTTP/1.1 101 Switching Protocols" + "\r\n"
					+ "Connection: Upgrade" + "\r\n"
					+ "Upgrade: websocket" + "\r\n"
					+ "Sec-WebSocket-Accept: " + System.Convert.ToBase64String(
                        System.Security.Cryptography.SHA1.Create().ComputeHash(
                            System.Text.Encoding.UTF8.GetBytes(
                                new System.Text.RegularExpressions.Regex("Sec-WebSocket-Key: (.*)").Match(s).Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
                            )
                        )
                    ) + "\r\n"
					+ "\r\n");

                return response;
            }

            return null;
        }

        private byte DecodeType(byte[] buffer)
        {
            // 0xFF matches no opcode case, so a null buffer reaches the default branch.
            if (buffer == null)
            {
                return 0xFF;
            }

            // OPCODE are 4 bits
            byte OPCODE = (byte)(buffer[0] & 0xF);

            return OPCODE;
        }
        // Receives array of bytes and returns back a string with decoded data.
        // Returns null if null ptr or insuflielt length
        private string DecodeMessage(byte[] buffer)
        {
            // Six bytes is the smallest masked frame: two header bytes and four key bytes with no
            // payload.
            if (buffer == null || buffer.Length < 6)
            {
                return null;
            }
            byte FIN    = buffer[0];
            byte MASK   = buffer[1];

            // Get Payload Len
            int PayLen          = MASK & WS_PAYLOAD_LENGTH_63;
            int BeginDataIndex  = 0;

            if (PayLen <= 125)
            {
                BeginDataIndex = 2;
            }
            else if (PayLen == WS_PAYLOAD_LENGTH_16)
            {
                // Example: 0xFE, 0x01, 0x2C gives code 126, then 0x012C = 300, with the mask key
                // at index 4.
                PayLen = (buffer[2] << 8) | buffer[3];
                BeginDataIndex = 4;
            }
            else
            {
                PayLen = (int)(((long)buffer[2] << 56) | ((long)buffer[3] << 48) | ((long)buffer[4] << 40) | ((long)buffer[5] << 32)
                             | ((long)buffer[6] << 24) | ((long)buffer[7] << 16) | ((long)buffer[8] << 8) | buffer[9]);
                BeginDataIndex = 10;
            }

            // Get Mask Key
            if (BeginDataIndex + 4 > buffer.Length)
            {
                return null;
            }
            // A key is always read right after the length field, as client frames carry one;
            // payload byte index is XORed with key byte index % 4.
            byte[] mask = new byte[4];
            System.Array.Copy(buffer, BeginDataIndex, mask, 0, 4);
            // Decode payload
            int index;

            int maskIndex = BeginDataIndex + 4;
            if (maskIndex + PayLen > buffer.Length)
            {
                return null;
            }

            // decoded has the declared length, and any bytes after it in buffer are ignored.
            byte[] decoded = new byte[PayLen];

            for (index = 0; index < PayLen; index++)
            {
                decoded[index] = (byte)(buffer[(index+maskIndex)] ^ mask[index % 4]);
            }
            
            // Invalid UTF-8 sequences turn into replacement characters rather than throwing.
            return Encoding.UTF8.GetString(decoded);
        }
    }


    /// <summary>
    /// Just one of StringData and BinaryData is set, as isBinary shows; WebSockServer raises these
    /// only through the string constructor.
    /// </summary>
    public class WebSockEventArgs : EventArgs
    {
        public string   StringData   { get; private set; }
        public byte[]   BinaryData   { get; private set; }
        public bool     isBinary     { get; private set; }
        public byte     OpCode       { get; private set; }

        public WebSockEventArgs(byte opcode, string data)
        {
            OpCode      = opcode;
            isBinary    = false;
            StringData  = data;
        }
        public WebSockEventArgs(byte opcode, byte[] data)
        {
            OpCode      = opcode;
            isBinary    = true;
            BinaryData  = data;
        }

    }
}
