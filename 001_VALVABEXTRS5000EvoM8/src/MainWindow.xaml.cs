/*
 * Runs the client side of the M8 link. Connect logs in on the login server, gets back a data
 * address, a port and a session token, then reconnects the same socket to that address and starts
 * a 200 ms timer. On each tick the timer sends one upload block when an upload flag is set.
 * Otherwise, every 25th tick, it asks for the config and refreshes the key list. Every request
 * goes through Exchange, which stamps the frame with the serial-number address and the token.
 * After a matching reply, callers read the decoded payload with M8Prt.GetData().
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using VALVABEX.Com;
using VALVABEX.Debug;
using VALVABEX.TRS5000EvoM8;
using VALVABEX.Utility;

namespace TRS5000EvoM8
{
    /// <summary>
    /// Logs in to the M8 server, keeps the link going with a timer (config, key list, uploads)
    /// and opens the other windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int KEY_REFRESH_TICKS = 25;       // 25 ticks of 200 ms: key list every 5 s

        /// <summary>
        /// These flags are set outside this class. While either is true, each tick sends the next
        /// block instead of polling; the text file wins if both are set, and EndUpload clears both.
        /// </summary>
        public bool UpdateFW { get; set; }
        public bool UpdateFWText { get; set; }

        /// <summary>
        /// The socket is null until the first Connect. It carries the login exchange first, then
        /// the data link.
        /// </summary>
        private VALVABEXSock sock;
        /// <summary>
        /// The session token filled in by the login reply and passed by ref to every BuildData and
        /// UnpackData call.
        /// </summary>
        private byte[] Token = new byte[M8Prt.SERIAL_LEN];
        /// <summary>
        /// The serial number as SERIAL_LEN bytes, sent as the address of every frame.
        /// </summary>
        private byte[] Address;
        private string sSerialNumber;
        private string sClonerVersion = "";
        /// <summary>
        /// Counts idle ticks only. Connect resets it to 0, so the first tick after connecting polls
        /// at once, since 0 % 25 == 0.
        /// </summary>
        private int tickCount;
        /// <summary>
        /// The next block to send. It is shared by firmware and text uploads and reset to 0 by
        /// EndUpload.
        /// </summary>
        private int blockIndex;
        private KeysData keys = new KeysData();
        private FWFile fwFile = new FWFile();
        private FWTextFile fwText = new FWTextFile();
        /// <summary>
        /// Created by btnUpdateFW_Click. SendNextBlock and EndUpload report to it, so an upload
        /// needs this window to exist.
        /// </summary>
        private UpdateWnd updWnd;
        private DispatcherTimer linkTimer = new DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();
            // The resources must be merged after InitializeComponent and before any this.Resources
            // lookup below.
            Global.SetLanguageDictionary(this);
            // Initialises the library before the other M8Prt calls in this constructor.
            M8Prt.InitM8Prt();

            sSerialNumber = ConfigurationManager.AppSettings["SerialNumber"];
            Address = M8Prt.StringGetBytes(sSerialNumber, M8Prt.SERIAL_LEN);
            // The data folder must exist before the trace file inside it is set; CreateDirectory
            // does nothing when the folder is already there.
            Directory.CreateDirectory(fwFile.ProgramDataPath);
            VALVABEXTrace.SetTraceFile(Path.Combine(fwFile.ProgramDataPath, "trace.txt"));
            VALVABEXTrace.SetTraceTextBox(ref txtTrace);
            VALVABEXTrace.WriteLine("M8Prt library " + M8Prt.GetLibraryVersion() + " - " + M8Prt.GetLibraryType());

            lvKeys.ItemsSource = keys;
            linkTimer.Interval = TimeSpan.FromMilliseconds(200);
            // The timer is only configured here; Connect starts it once the data link is up.
            linkTimer.Tick += new EventHandler(linkTimer_Tick);
        }

        public bool isConnected()
        {
            return sock != null && sock.isConnected;
        }

        public void StartStopCom()
        {
            if (isConnected())
            {
                // Tells the server the session ends, without waiting for a reply and ignoring the
                // send result, then closes the socket.
                Exchange(M8Prt.M8_CLOSE_CONNECTION, new byte[1], 0, false);
                Disconnect();
                return;
            }
            // Connect blocks the UI thread. The progress window is shown before it and closed
            // after it, whatever the outcome.
            workingProgress wait = new workingProgress(this.Resources["strConnecting"].ToString());
            wait.Owner = this;
            wait.Show();
            Connect();
            wait.Close();
        }

        private void Connect()
        {
            string server = ConfigurationManager.AppSettings["ServerAddress"];
            int port = int.Parse(ConfigurationManager.AppSettings["ServerPort"]);
            VALVABEXTrace.WriteLine("Login to " + server + ":" + port);
            // A new socket is made on each connect. It is closed after the login reply and
            // reconnected to the data address further down.
            sock = new VALVABEXSock();
            int len = 0;
            string err = "";
            // On return, len holds the request's length. It is then reused to receive the reply's
            // length.
            byte[] request = M8Prt.BuildConnectionRequest(ref len, ConfigurationManager.AppSettings["UserName"],
                                                          ConfigurationManager.AppSettings["Password"], sSerialNumber);
            byte[] reply = null;
            // The reply stays null if the connect, the send or the receive fails.
            if (sock.Connect(server, port) && sock.SendPacket(request, len, ref err))
                reply = sock.ReceivePacket(ref len);
            sock.Close();
            if (reply == null)
            {
                ShowMessage(this.Resources["strErrConnect"].ToString(), err);
                return;
            }
            string dataAddress = "";
            byte retCheckLogin = 0;
            // On success, UnpackConnectionRequest overwrites port with the data-link port and
            // fills dataAddress and Token. On refusal, retCheckLogin holds the reason code.
            if (!M8Prt.UnpackConnectionRequest(reply, len, ref port, ref dataAddress, ref Token, ref retCheckLogin))
            {
                VALVABEXTrace.WriteLine("Login refused, code " + retCheckLogin);
                // Picks the message by code, for example code 3 gives strLoginErr3. When that key
                // yields null, it falls back to strLoginErr0.
                object reason = this.Resources["strLoginErr" + retCheckLogin] ?? this.Resources["strLoginErr0"];
                ShowMessage(this.Resources["strLoginRefused"].ToString(), reason.ToString());
                return;
            }
            VALVABEXTrace.WriteLine("Data link " + dataAddress + ":" + port);
            if (!sock.Connect(dataAddress, port))
            {
                ShowMessage(this.Resources["strErrConnect"].ToString(), dataAddress + ":" + port);
                return;
            }
            btnConnect.Content = this.Resources["strDisconnect"];
            tickCount = 0;
            // The timer only starts once the data link is connected.
            linkTimer.Start();
        }

        private void Disconnect()
        {
            // The timer is stopped before the socket closes, so no further tick runs on the closed
            // link.
            linkTimer.Stop();
            sock.Close();
            btnConnect.Content = this.Resources["strConnect"];
            VALVABEXTrace.WriteLine("Disconnected");
        }

        private void ShowMessage(string message, string subMessage)
        {
            // The message window opens without blocking the caller.
            MessageWnd msg = new MessageWnd(message, "", 5, subMessage, "");
            msg.Owner = this;
            msg.Show();
        }

        // Sends one frame and, when a reply is wanted, reads it; returns the reply's data type,
        // or M8_ERROR when the link fails.
        private ushort Exchange(ushort dataType, byte[] payload, int payloadLen, bool waitReply)
        {
            // The buffer is sized for the largest frame and passed by ref, so BuildData writes the
            // frame into it.
            byte[] buffer = new byte[M8Prt.MAX_BUFFER_SIZE];
            string err = "";
            int len = M8Prt.BuildData(ref buffer, dataType, ref Address, 0, ref payload, 0, (ushort)payloadLen, 1, ref Token, 0);
            // A length of 0 means the frame could not be built; either that or a failed send is
            // reported as M8_ERROR.
            if (len == 0 || !sock.SendPacket(buffer, len, ref err))
                return M8Prt.M8_ERROR;
            if (!waitReply)
                return dataType;
            // The buffer is replaced by the received packet, and len becomes its length.
            buffer = sock.ReceivePacket(ref len);
            if (buffer == null)
                return M8Prt.M8_ERROR;
            byte m8Err = 0;
            // Returns the reply's data type. Its decoded payload stays available to the
            // M8Prt.GetData() call that the callers make next.
            return M8Prt.UnpackData(ref buffer, (ushort)len, 0, ref m8Err, 1, ref Token);
        }

        private static byte[] IdPayload(UInt64 id)
        {
            byte[] payload = new byte[8];
            // Writes the ID big-endian, most significant byte first. For example, 0x0102 becomes
            // 00 00 00 00 00 00 01 02.
            for (int i = 0; i < 8; i++)
                payload[i] = (byte)(id >> (56 - 8 * i));
            return payload;
        }

        private void linkTimer_Tick(object sender, EventArgs e)
        {
            if (!isConnected())
            {
                // A lost link stops the timer and closes the socket.
                Disconnect();
                return;
            }
            if (UpdateFW || UpdateFWText)
            {
                // Uploads take priority over polling: one block is sent per tick, so one block
                // goes out every 200 ms.
                SendNextBlock(UpdateFWText ? fwText : fwFile, UpdateFWText);
                return;
            }
            // The post-increment lets ticks 0, 25, 50 and so on through.
            if (tickCount++ % KEY_REFRESH_TICKS != 0)
                return;
            // The config is asked for only until a firmware version is known; the same tick then
            // refreshes the keys.
            if (Global.sFWVersion.Length == 0)
                RequestConfig();
            RefreshKeyList();
        }

        // Config reply payload: firmware version, then cloner version, each 16 bytes zero-padded.
        private void RequestConfig()
        {
            if (Exchange(M8Prt.M8_CONFIG_REQUEST, new byte[1], 0, true) != M8Prt.M8_CONFIG_REPLY)
                return;
            M8Prt.m8_data data = M8Prt.GetData();
            byte[] field = new byte[M8Prt.SERIAL_LEN];
            Array.Copy(data.Payload, 0, field, 0, M8Prt.SERIAL_LEN);
            // strLen stops at the first zero byte, so "1.2" followed by zero padding gives "1.2".
            // A field with no zero byte is read whole.
            Global.sFWVersion = System.Text.Encoding.ASCII.GetString(field, 0, Helper.strLen(field));
            // The same field array is fully overwritten with the second field.
            Array.Copy(data.Payload, M8Prt.SERIAL_LEN, field, 0, M8Prt.SERIAL_LEN);
            sClonerVersion = System.Text.Encoding.ASCII.GetString(field, 0, Helper.strLen(field));
            VALVABEXTrace.WriteLine("Firmware " + Global.sFWVersion + ", cloner " + sClonerVersion);
        }

        private void RefreshKeyList()
        {
            if (Exchange(M8Prt.M8_CLIENT_GET_KEY_LIST_REQUEST, new byte[1], 0, true) != M8Prt.M8_CLIENT_GET_KEY_LIST_REPLY)
                return;
            M8Prt.m8_data data = M8Prt.GetData();
            // Each listed ID needs its own key-data request. IDs whose reply doesn't match are
            // skipped.
            foreach (UInt64 id in M8Prt.GetKeyListFromPayload(data.Payload, data.Payload_Length))
            {
                if (Exchange(M8Prt.M8_GET_KEY_DATA_REQUEST, IdPayload(id), 8, true) != M8Prt.M8_GET_KEY_DATA_REPLY)
                    continue;
                data = M8Prt.GetData();
                KeyData key = M8Prt.PayloadToKeyData(ref data.Payload, data.Payload_Length);
                // The 64-bit ID is narrowed to 32 bits for uiKeyID.
                key.uiKeyID = (UInt32)id;
                keys.TryAdd(key, false);
            }
            // Redraws the list view once, after all the keys have been requested.
            lvKeys.Items.Refresh();
        }

        // Block frame payload: kind (0 firmware, 1 text), block index and block count (16 bits
        // each), then the block; the server answers each with M8_ACK.
        private void SendNextBlock(FWFile file, bool bText)
        {
            byte[] block = file.GetBlock(blockIndex);
            // Five header bytes plus the block. For block 300 of 940: payload[1]=0x01,
            // payload[2]=0x2C, payload[3]=0x03, payload[4]=0xAC.
            byte[] payload = new byte[5 + block.Length];
            payload[0] = (byte)(bText ? 1 : 0);
            payload[1] = (byte)(blockIndex >> 8);
            payload[2] = (byte)blockIndex;
            payload[3] = (byte)(file.NumBlocks >> 8);
            payload[4] = (byte)file.NumBlocks;
            Array.Copy(block, 0, payload, 5, block.Length);
            ushort reply = Exchange(M8Prt.M8_CLIENT_DATA_PROCESS, payload, payload.Length, true);
            if (reply != M8Prt.M8_ACK)
            {
                // A failed link and a reply other than M8_ACK get different messages. Either one
                // ends the upload early.
                EndUpload(bText, this.Resources[reply == M8Prt.M8_ERROR ? "strErrLink" : "strErrNoAck"].ToString());
                return;
            }
            // Progress is reported with the index just sent, before it advances.
            updWnd.UpdateProgress(blockIndex, bText);
            // With 3 blocks, indexes 0, 1 and 2 are sent; after block 2 the index reaches 3 and
            // the upload ends with no error.
            if (++blockIndex == file.NumBlocks)
                EndUpload(bText, "");
        }

        private void EndUpload(bool bText, string sError)
        {
            VALVABEXTrace.WriteLine((bText ? "Text" : "Firmware") + " upload end " + sError);
            // Resets the shared index and both flags, so the following ticks go back to polling.
            blockIndex = 0;
            UpdateFW = false;
            UpdateFWText = false;
            if (bText)
                updWnd.DoneText(sError);
            else
                updWnd.Done(sError);
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            StartStopCom();
        }

        private void btnDelKey_Click(object sender, RoutedEventArgs e)
        {
            KeyData key = lvKeys.SelectedItem as KeyData;
            if (key == null || !isConnected())
                return;
            // The delete reply carries a key list whose first ID is removed from the local list.
            if (Exchange(M8Prt.M8_CLIENT_DEL_KEY_REQUEST, IdPayload(key.uiKeyID), 8, true) == M8Prt.M8_CLIENT_DEL_KEY_REPLY)
            {
                M8Prt.m8_data data = M8Prt.GetData();
                keys.DeleteKey((UInt32)M8Prt.GetKeyListFromPayload(data.Payload, data.Payload_Length)[0]);
            }
        }

        private void btnUpdateFW_Click(object sender, RoutedEventArgs e)
        {
            // The window gets this window and both files, and updateCheck is set before it opens.
            updWnd = new UpdateWnd(this, fwFile, fwText);
            updWnd.Owner = this;
            updWnd.updateCheck = new UpdateCheck(ConfigurationManager.AppSettings["UpdateListUrl"], fwFile.ProgramDataPath);
            // The DispatcherTimer keeps ticking while this modal dialog runs, so uploads go on
            // with it open.
            updWnd.ShowDialog();
        }

        private void btnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateCheck check = new UpdateCheck(ConfigurationManager.AppSettings["UpdateListUrl"], fwFile.ProgramDataPath);
            // The assembly version stands for the software version. Check reads the firmware
            // version from Global.sFWVersion itself.
            if (!check.Check(Assembly.GetExecutingAssembly().GetName().Version.ToString(), sClonerVersion))
            {
                MessageBox.Show(this.Resources["strErrUpdateList"].ToString(), "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!check.isNewSoftware && !check.isNewFirmware && !check.isNewCloner)
            {
                MessageBox.Show(this.Resources["strNoUpdate"].ToString(), "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UpdateDownload download = new UpdateDownload(check);
            download.Owner = this;
            download.ShowDialog();
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            InfoWnd info = new InfoWnd(Global.sFWVersion, sClonerVersion, sSerialNumber);
            info.Owner = this;
            info.ShowDialog();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When still connected, the server is told the session is closing before tracing is
            // released.
            if (isConnected())
                StartStopCom();
            VALVABEXTrace.Release();
        }
    }
}
