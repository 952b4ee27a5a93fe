/*
 * Loads a hex-text firmware image for the model picked by the LS7 or LS8 radio button, decodes it
 * into prog_data, computes a 16-bit CRC over it and, after the user confirms, hands it to
 * BackgroundWorker1 to erase and program the flash through dev. The order of calls is fixed.
 * Browse stores the path. Program creates dev and calls OpenLogFile, which checks the file and
 * starts the worker. DoWork then sends prog_data in transfers of 1056 and 264 bytes and compares
 * the CRC the device reports with the one held in CRC. Fields carry the shared state: OpenLogFile
 * fills prog_data and CRC, the worker reads them and writes ProgStatus, and the UI-thread handlers
 * show progress, elapsed seconds from tmTest and the final status.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace MellaNex
{
    public partial class Form1 : Form
    {
        private bool ledOn;
        /// <summary>
        /// Created anew on each Program click in cmdProg_Click, or by Erase when it is still null;
        /// the LED and connect handlers dereference it, so they throw NullReferenceException until
        /// Program has been clicked once.
        /// </summary>
        private AvrUsbDevice.ATMega16 dev;
        /// <summary>
        /// USB vendor and product IDs passed with pid to the ATMega16 constructor to find the
        /// programmer.
        /// </summary>
        private ushort vid = 0x16C0;
        private ushort pid = 0x05DC;
        private byte[,] prog = new byte[3640, 264];
        /// <summary>
        /// Decoded firmware: the image bytes (960960 for LS8, 480480 for LS7), followed for LS8 by
        /// the file's two CRC bytes at indexes 960960 (high) and 960961 (low). A file that decodes
        /// to more than 960962 bytes throws IndexOutOfRangeException, which OpenLogFile's catch
        /// handles.
        /// </summary>
        private byte[] prog_data = new byte[960962];
        /// <summary>
        /// Holds the one-byte NAND/NOR mode value sent after erasing and, after programming, the
        /// two CRC bytes read back from the device.
        /// </summary>
        private byte[] prog_8 = new byte[512];
        /// <summary>
        /// Staging buffer for one transfer; only its first 1056 bytes are used.
        /// </summary>
        private byte[] prog_full = new byte[65536];
        private byte[] cmd_mode = new byte[4];
        /// <summary>
        /// Read position in prog_data during programming; reset to 0 at the start of each worker
        /// run, it ends at 960960 for LS8 or 480480 for LS7.
        /// </summary>
        private int data_addr = 0;

        private byte[] read_buff=new byte [8];
        /// <summary>
        /// Last value returned by a transfer, status poll or error read; after the CRC check, 0
        /// means success.
        /// </summary>
        private int flag;
        /// <summary>
        /// CRC-16 computed by OpenLogFile over the decoded image and compared by the worker with
        /// the device's value; it stays within 16 bits because it starts at 0 and is only shifted
        /// right or XORed with 0x8408.
        /// </summary>
        private int CRC;
        private byte chk_data;
        private int data_addr_buf;
        private int txt_count;

        /// <summary>
        /// Value for ReportProgress, the integer quotient of data_addr times 100 and the image
        /// size.
        /// </summary>
        private int iProgressPercentage;
        /// <summary>
        /// Seconds since programming began, incremented by tmTest on the UI thread and read by the
        /// worker when it builds ProgStatus.
        /// </summary>
        private int TestTime;
        /// <summary>
        /// Final result text, written by the worker and copied into txtStatus by
        /// RunWorkerCompleted.
        /// </summary>
        private string ProgStatus = "";

        /// <summary>
        /// Path of the firmware file chosen in the dialog; OpenLogFile opens it.
        /// </summary>
        private string mLogFileName = string.Empty;
        /// <summary>
        /// Stream on that file, opened by OpenLogFile and closed again at its end or through
        /// CloseLogFile in its catch.
        /// </summary>
        private FileStream mLogFileStream = null;


        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }
           
        private void TurnOnLed_Click(object sender, EventArgs e)
        {
            dev.GREEN_ON = 0; //green led on
        }

        private void TurnOffLed_Click(object sender, EventArgs e)
        {
            dev.GREEN_OFF = 0; //green led off  
        }

        private void RedOn_Click(object sender, EventArgs e)
        {
            dev.RED_ON = 0; 
        }

        private void RedOff_Click(object sender, EventArgs e)
        {
            dev.RED_OFF = 0; 
        }

        /// <summary>
        /// Same connect step the worker sends before erasing.
        /// </summary>
        private void UsbAspConnect_Click(object sender, EventArgs e)
        {
            dev.USBASP_FUNC_CONNECT_CMD = 0; 
        }

        private void UsbAspDisconnect_Click(object sender, EventArgs e)
        {
            dev.USBASP_FUNC_DISCONNECT_CMD = 0; 
        }

        private void SetSCK_Click(object sender, EventArgs e)
        {
            dev.USBASP_FUNC_SETISPSCK_CMD = 0; 
        }

        /// <summary>
        /// Only chooses the file. The dialog's starting folder comes from an environment variable
        /// picked by the model radio button, and the chosen path goes into mLogFileName and
        /// txtLogFile. Nothing is read until Program is clicked.
        /// </summary>
        private void cmdOpenLogFile_Click(object sender, EventArgs e)
        {
            string strPath;

            OpenFileDialog ofd = new OpenFileDialog();

           if (LS7.Checked)
            {
                 // ExpandEnvironmentVariables returns the text unchanged when the variable is not
                 // set, so the dialog then gets the literal percent-sign name as its folder.
                 strPath = Environment.ExpandEnvironmentVariables("%TX4_UPDATE_HOME%"); 
                 ofd.InitialDirectory = strPath;
            }
           else if (LS8.Checked)
            {
                strPath = Environment.ExpandEnvironmentVariables("%LS8_UPDATE_HOME%");
                ofd.InitialDirectory = strPath;
            }
            
            
            ofd.Filter = "ufp files (*.ufp)|*.ufp";
            ofd.FilterIndex = 2;
            ofd.RestoreDirectory = true;

            // Cancel leaves the earlier file name and text box as they were.
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                mLogFileName = ofd.FileName;
                txtLogFile.Text = mLogFileName;
            }
        }

        /// <summary>
        /// Called from cmdProg_Click, which has already disabled cmdProg. The file size decides the
        /// model check: 2042044 bytes for LS8, 1020316 for LS7, and any other size is rejected. Any
        /// exception, such as a missing file, an overflowing hex digit or an array overrun, ends in
        /// the catch, which shows the error, clears the file box, enables Program again and closes
        /// the stream.
        /// </summary>
        private void OpenLogFile()
        {
            try
            {
                // Drops a stream left from an earlier run before opening a new one.
                CloseLogFile();

                mLogFileStream = new FileStream(mLogFileName, FileMode.Open, FileAccess.Read);
                            

          
                // Reads the whole file into memory; with initialLength 0, ReadFully starts at
                // 32768 bytes and doubles.
                byte[] content = ReadFully(mLogFileStream, 0);

                // First check: the length must be one of the two known sizes whatever model is
                // selected; the model-specific size check follows.
                if (content.Length != 2042044 && content.Length != 1020316)
                {
                    MessageBox.Show("!!!File is corrupted!!!\r\nIncorrect file size", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    txtLogFile.Text = "";
                    mLogFileStream.Close();
                    // Re-enabled so the user can choose another file and try again.
                    cmdProg.Enabled = true;
                    return;
                }

                if (LS8.Checked)
                {
                    if (content.Length == 2042044)
                    {
                        int buf_count = 0;
                        CRC = 0;
                        // Each two-byte pair is one byte written as hex text, except a pair
                        // starting with a carriage return (0x0d), which is skipped. Example: the
                        // pair '3','f' gives 0x3F, which SwapByte turns into 0xFC before it is
                        // stored at buf_count.
                        for (int data_count = 0; data_count < content.Length; data_count += 2)
                        {
                            if (content[data_count] != 0x0d)//if not 0x0d
                            {
                                prog_data[buf_count] = Asc2Byte(content[data_count], content[data_count + 1]);
                                prog_data[buf_count] = SwapByte(prog_data[buf_count]);
                                buf_count++;
                            }
                        }

                        //CRC cal
                        CRC = 0;
                        byte crc_input;
                        int crc_temp;
                        byte bit_;
                        byte crc_temp2;

                        // CRC-16 with the reflected polynomial 0x8408 (the bit-reversed CCITT
                        // 0x1021) and start value 0, over the first 960960 decoded bytes. Each
                        // byte is fed from bit 7 down; because SwapByte already reversed the bits,
                        // this takes the file's original bits from bit 0 up.
                        for (int data_count = 0; data_count < 960960; data_count++)
                        {
                            crc_input = prog_data[data_count];
                            for (int k = 1; k <= 8; k++)
                            {
                                crc_temp = CRC;
                                CRC >>= 1;
                                crc_temp = crc_temp & 0x0001; //get out Bit 0 at potion RC
                                bit_ = Convert.ToByte(crc_temp);//to byte
                                if ((crc_input & 0x80) == 0x80)//crc data input bit 7 at top
                                {
                                    crc_temp2 = 0x01;
                                }
                                else
                                {
                                    crc_temp2 = 0x00;
                                }
                                if ((bit_ ^ crc_temp2) == 0x01)  //B0 of RC xor D7
                                {
                                    CRC ^= 0x8408;//XOR value
                                }
                                crc_input <<= 1;	//shift 1 positin for nexe xor operation
                            }//for(int k=1; k <=8; k++)
                        }//for(int data_count=0; data_count < 960960; data_count++)

                        // bSuccessCRC becomes 1 on a mismatch and stays 0 when the CRC matches;
                        // only 0 leads on to the confirmation and programming.
                        int bSuccessCRC = 0;
                        // The last two decoded bytes hold the file's own CRC, with the high byte
                        // at 960960 and the low byte at 960961; both must equal the computed
                        // value.
                        if ((prog_data[960961] != Convert.ToByte(CRC & 0xff)) || (prog_data[960960] != Convert.ToByte((CRC >> 8) & 0xff)))
                        {
                            MessageBox.Show("!!!File is corrupted!!!\r\nIncorrect CRC\r\n ", "Incorrect CRC", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            cmdProg.Enabled = false; //program dose not allow.
                            mLogFileStream.Close();
                            bSuccessCRC = 1;                            
                        }

                        // cmdProg is re-enabled here in both cases; on a mismatch the stream is
                        // already closed and the worker is not started.
                        txtLogFile.Text = mLogFileName;
                        cmdProg.Enabled = true;

                        if (bSuccessCRC == 0)
                        {
                            DialogResult result = MessageBox.Show("Please program only into LS8.\r\nProgramming this firmware into LS7 - TX4 TECH could damage the device.\nAre you sure you want to continue?", "LS8 Programming Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                            if (result == DialogResult.Yes)
                            {
                                cmdProg.Enabled = false; //program dose not allow.
                                // The worker takes prog_data and CRC from the fields, so the
                                // stream can be closed below while it runs; cmdProg stays disabled
                                // until RunWorkerCompleted.
                                BackgroundWorker1.RunWorkerAsync();
                            }
                            else
                            {
                                mLogFileStream.Close();
                            }
                        }
                    }//if(content.Length == 2042044)
                    else
                    {
                        // Reached when LS8 is selected but the file has the LS7 size.
                        MessageBox.Show("The selected firmware file dose not match with the LS platform!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        txtLogFile.Text = "";
                        mLogFileStream.Close();
                        cmdProg.Enabled = true;
                    }
                }//if (LS8.Checked)
                else if (LS7.Checked)
                {
                    // The file's CRC is not compared here for LS7; CRC is only used later against
                    // the value the device reports.
                    if (content.Length == 1020316)
                    {
                        int buf_count = 0;
                        CRC = 0;
                        for (int data_count = 0; data_count < content.Length; data_count += 2)
                        {
                            if (content[data_count] != 0x0d)//if not 0x0d
                            {
                                prog_data[buf_count] = Asc2Byte(content[data_count], content[data_count + 1]);
                                prog_data[buf_count] = SwapByte(prog_data[buf_count]);
                                buf_count++;
                            }
                        }
                        // Zeroes decoded bytes 480148 to 480479 (332 bytes) so the CRC covers
                        // zeros there; the worker's last 264-byte transfer, sent as zeros, covers
                        // bytes 480216 to 480479 inside this range.
                        for (int data_count = 480148; data_count < 480480; data_count++)
                        {
                            prog_data[data_count] = 0;
                        }

                        CRC = 0;
                        byte crc_input;
                        int crc_temp;
                        byte bit_;
                        byte crc_temp2;

                        // Same CRC-16 as for LS8, over 480480 bytes.
                        for (int data_count = 0; data_count < 480480; data_count++)
                        {
                            crc_input = prog_data[data_count];
                            for (int k = 1; k <= 8; k++)
                            {
                                crc_temp = CRC;
                                CRC >>= 1;
                                crc_temp = crc_temp & 0x0001; //get out Bit 0 at potion RC
                                bit_ = Convert.ToByte(crc_temp);//to byte
                                if ((crc_input & 0x80) == 0x80)//crc data input bit 7 at top
                                {
                                    crc_temp2 = 0x01;
                                }
                                else
                                {
                                    crc_temp2 = 0x00;
                                }
                                if ((bit_ ^ crc_temp2) == 0x01)  //B0 of RC xor D7
                                {
                                    CRC ^= 0x8408;//XOR value
                                }
                                crc_input <<= 1;	//shift 1 positin for nexe xor operation
                            }
                        }

                        txtLogFile.Text = mLogFileName;
                        cmdProg.Enabled = true;

                        DialogResult result = MessageBox.Show("Please program only into LS7 - TX4 TECH.\r\nProgramming this firmware into LS8 could damage the device.\r\nAre you sure you want to continue?", "LS7 - TX4 TECHH Programming Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (result == DialogResult.Yes)
                        {
                            cmdProg.Enabled = false; //program dose not allow.
                            BackgroundWorker1.RunWorkerAsync();
                        }
                        else
                        {
                            mLogFileStream.Close();
                        }
                    }//if(content.Length == 1020316)
                    else
                    {
                        // Reached when LS7 is selected but the file has the LS8 size.
                        MessageBox.Show("The selected firmware file dose not match with the LS platform!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        mLogFileStream.Close();
                        txtLogFile.Text = "";
                        cmdProg.Enabled = true;
                    }
                }//else if (LS7.Checked)

            

           

                
                // Runs on every path that does not throw; the decoded data is already in
                // prog_data, and closing an already closed FileStream has no effect.
                mLogFileStream.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can not read the firmware file\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                txtLogFile.Text = string.Empty;
                // Enables Program again so the user can choose another file and retry.
                cmdProg.Enabled = true;
                CloseLogFile();
            }
        }

        /// <summary>
        /// Formats bytes as "0x" followed by two uppercase hex digits per byte: adding 0x30 gives
        /// '0' to '9' and adding 0x37 gives 'A' to 'F' (10 + 0x37 = 0x41 = 'A'). Example: {0x1A,
        /// 0xF0} becomes "0x1AF0", and an empty array gives "0x".
        /// </summary>
        public static string HexStr(byte[] p)
        {
            char[] c = new char[p.Length * 2 + 2];
            c[0] = '0'; c[1] = 'x';
            byte b;
            for (int y = 0, x = 2; y < p.Length; ++y, ++x)
            {
                b = ((byte)(p[y] >> 4));
                c[x] = (char)(b > 9 ? b + 0x37 : b + 0x30);
                b = ((byte)(p[y] & 0xF));
                c[++x] = (char)(b > 9 ? b + 0x37 : b + 0x30);
            }
            return new string(c);
        }

        /// <summary>
        /// Turns two hex characters into one byte. Digits and lowercase a to f become 0 to 15. Any
        /// other character, uppercase included, is used unchanged, and a result above 255 makes
        /// Convert.ToByte throw OverflowException. Example: '7','a' (0x37, 0x61) gives 7 and 10, so
        /// 7*16+10 = 0x7A.
        /// </summary>
        public static byte Asc2Byte(byte m_byte, byte l_byte)
        {
            if (m_byte >= 0x61 && m_byte <= 0x66)//a~f 
            {
                m_byte = (byte)(m_byte - 0x57);
            }
            else if (m_byte >= 0x30 && m_byte <= 0x39)//0~9
            {
                m_byte = (byte)(m_byte - 0x30);
            }

            if (l_byte >= 0x61 && l_byte <= 0x66)//a~f 
            {
                l_byte = (byte)(l_byte - 0x57);
            }
            else if (l_byte >= 0x30 && l_byte <= 0x39)//0~9
            {
                l_byte = (byte)(l_byte - 0x30);
            }
            return Convert.ToByte(m_byte * 0x10 + l_byte);
        }

        /// <summary>
        /// Reverses the bit order. Each pass copies bit 7 of b_byte into bit 7 of s_byte, and the
        /// remaining right shifts carry it down, so the first bit taken ends at bit 0. Example:
        /// 0x01 becomes 0x80 and 0x3F becomes 0xFC.
        /// </summary>
        public static byte SwapByte(byte b_byte)
        {
            byte s_byte = 0;

            for (int i = 0; i < 8; i++)
            {
                s_byte >>= 1;
                if ((b_byte & 0x80) != 0) { s_byte |= 0x80; }
                b_byte <<= 1;
            }
            return s_byte;
        }

        /// <summary>
        /// Reads a stream to its end into an array of exact size. When the buffer fills, one extra
        /// ReadByte tells the end of the data apart from more data, and more data doubles the
        /// buffer. Example: a 2042044-byte LS8 file with initialLength 0 grows through 32768, 65536
        /// and so on up to 2097152, then is copied into a 2042044-byte result.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }
        /// <summary>
        /// Can be called more than once, since the field is set to null after closing.
        /// </summary>
        private void CloseLogFile()
        {
            if (mLogFileStream != null)
            {
                mLogFileStream.Close();
                mLogFileStream = null;
            }
        }


        /// <summary>
        /// Starts programming. It creates dev and stops if the programmer is not found or no file
        /// is chosen. Otherwise it disables cmdProg, resets the progress bar and calls OpenLogFile,
        /// which may start the worker. tmTest then counts seconds from 0, and RunWorkerCompleted is
        /// what disables it.
        /// </summary>
        private void cmdProg_Click(object sender, EventArgs e)
        {
            try
            {
                dev = new AvrUsbDevice.ATMega16(vid, pid);  //important !!  Donot change 

               
                if (dev.IsOpen() == false)//device status check
                {
                    MessageBox.Show("Can not find the device", "Device Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    // Closes this form when IsOpen reports false.
                    Close();
                }
                else
                {
                    // txtLogFile is read-only and is set only by the Browse handler and by
                    // OpenLogFile, so an empty box means no usable file is chosen.
                    if (txtLogFile.Text == "")//check if ufp file name is empty
                    {
                        MessageBox.Show("Please Select Firmware", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                    else
                    {
                        cmdProg.Enabled = false;
                        txtStatus.Text = "";
                        pgssProg.Value = 0;

                        OpenLogFile();

                        TestTime = 0;
                        tmTest.Enabled = true; //Begin Programming time count
                    }
                }   
               
                
            }
         
            catch (Exception ex)
            {
                // Exceptions from creating dev or from the calls above end here, and the message
                // shows the full exception text.
                MessageBox.Show(ex.ToString() + "\r\n\r\nPlease check USBASP driver !!!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Sends the same clock, connect, erase and NAND mode steps as the worker, but does not
        /// poll the status afterwards.
        /// </summary>
        private void cmdErase_Click(object sender, EventArgs e)
        {
            if (dev == null) { dev = new AvrUsbDevice.ATMega16(vid, pid); }
            dev.USBASP_FUNC_SETISPSCK_CMD = 0;   //0:375KHz; 1:CAN not use; 2:32.768K; 3:16.384K; 4:4.096; 5:2.048K; 6:1.024K; 7:512Hz; 8:128Hz; 9:32.768K
            dev.USBASP_FUNC_CONNECT_CMD = 0;
            dev.ERASE_FLASH_CMD = 0;

            prog_8[0] = 0x00; //0:NAND; 1:NOR
            dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_8, 1);

            prog_8[0] = 0x00;//Dummy		
        }

        /// <summary>
        /// Runs on a worker thread. For either model it erases, waits for status bit 7 and writes
        /// prog_data in rounds of four 1056-byte transfers plus one 264-byte transfer (4488 bytes,
        /// seventeen units of 264). It then writes the tail, compares the device's CRC with CRC and
        /// sets ProgStatus. dev, prog_data and CRC come from fields, and progress goes to
        /// ProgressChanged.
        /// </summary>
        private void BackgroundWorker1_DoWork_1(object sender, DoWorkEventArgs e)
        {
            if (LS8.Checked)
            {
                ProgStatus = "-> Erasing...";

                data_addr = 0;
                dev.USBASP_FUNC_SETISPSCK_CMD = 0;   //0:375KHz; 1:CAN not use; 2:32.768K; 3:16.384K; 4:4.096; 5:2.048K; 6:1.024K; 7:512Hz; 8:128Hz; 9:32.768K
                dev.USBASP_FUNC_CONNECT_CMD = 0;
                dev.ERASE_FLASH_CMD = 0;


                prog_8[0] = 0x00; //0:NAND; 1:NOR
                flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_8, 1);
               // Reports 0 so that ProgressChanged shows the erasing text while the status poll
               // runs.
               BackgroundWorker1.ReportProgress(0);
                // Polls until the device sets bit 7 of its status; there is no time limit, so the
                // thread stays here until that happens.
                do
                {
                    flag = dev.USBASP_FUNC_READ_STATUS_CMD;
                } while ((flag & 0x80) != 0x80);


                // 214 rounds of 4488 bytes send 960432 bytes, and the two 264-byte transfers below
                // bring data_addr to 960960, the whole CRC-covered image. Progress uses integer
                // division: after rounds 1 and 2 (4488 and 8976 bytes) it is still 0, so the
                // status still reads erasing, and round 3 gives 1.
                for (ushort i = 0; i < 214; i++)
                {
                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);
                    for (int j = 0; j < 264; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 264);

                    iProgressPercentage = (data_addr * 100) / 960960;
                    BackgroundWorker1.ReportProgress(iProgressPercentage);
                }

                //last 2 page write || ripple data exist
                for (int j = 0; j < 264; j++)
                {
                    prog_full[j] = prog_data[data_addr]; data_addr++;
                }

                flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 264);
                
                for (int j = 0; j < 264; j++)
                {
                    prog_full[j] = prog_data[data_addr]; data_addr++;
                }
                flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 264);

                iProgressPercentage = (data_addr * 100) / 960960;
                BackgroundWorker1.ReportProgress(iProgressPercentage);

                // Reads the device's CRC low and high bytes into prog_8 and compares them with
                // CRC; on a mismatch the error value read from the device decides, and 0 there
                // also counts as success.
                prog_8[0] = dev.USBASP_FUNC_CHECK_CRC_L_CMD;
                prog_8[1] = dev.USBASP_FUNC_CHECK_CRC_M_CMD;

                if ((prog_8[0] == Convert.ToByte(CRC & 0xff)) && (prog_8[1]) == Convert.ToByte((CRC >> 8) & 0xff))
                {
                    flag = 0;
                }
                else
                {
                    flag = dev.USBASP_FUNC_READ_ERROR_CMD;
                }
                
                // The MessageBox blocks the worker until it is dismissed, so RunWorkerCompleted,
                // which stops tmTest, runs only afterwards; the time in ProgStatus is taken before
                // the box opens.
                if (flag == 0)
                {
                    ProgStatus = "Program Successful, Programming time = " + Convert.ToString(TestTime) + " sec.";
                    MessageBox.Show("LS8\r\nProgram Successful !!", "Program complete", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Sets the bar back to 0; the erasing text this shows is then replaced by
                    // ProgStatus in RunWorkerCompleted.
                    BackgroundWorker1.ReportProgress(0);
                }
                else
                {
                    ProgStatus = "Program Fail, Programming time = " + Convert.ToString(TestTime) + " sec.";
                    MessageBox.Show("LS8\r\nProgram Fail !!", "Program complete", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    BackgroundWorker1.ReportProgress(0);
                }
            }
            else if (LS7.Checked)
            {
                ProgStatus = "-> Erasing...";

                data_addr = 0;
                dev.USBASP_FUNC_SETISPSCK_CMD = 0;   //0:375KHz; 1:CAN not use; 2:32.768K; 3:16.384K; 4:4.096; 5:2.048K; 6:1.024K; 7:512Hz; 8:128Hz; 9:32.768K
                dev.USBASP_FUNC_CONNECT_CMD = 0;
                dev.ERASE_FLASH_CMD = 0;


                prog_8[0] = 0x00; //0:NAND; 1:NOR
                flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_8, 1);
                BackgroundWorker1.ReportProgress(0);
                do
                {
                    flag = dev.USBASP_FUNC_READ_STATUS_CMD;
                } while ((flag & 0x80) != 0x80);


                // 107 rounds of 4488 bytes send 480216 bytes, and one more 264-byte transfer makes
                // 480480.
                for (ushort i = 0; i < 107; i++)
                {
                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);

                    for (int j = 0; j < 1056; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 1056);
                    for (int j = 0; j < 264; j++)
                    {
                        prog_full[j] = prog_data[data_addr]; data_addr++;
                    }
                    flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 264);

                    iProgressPercentage = (data_addr * 100) / 480480;
                    BackgroundWorker1.ReportProgress(iProgressPercentage);
                }

                for (int j = 0; j < 264; j++)
                {
                    // Sends 264 zero bytes instead of prog_data, matching the bytes OpenLogFile
                    // zeroed before computing CRC; data_addr still advances to 480480, so the last
                    // progress report is 100.
                    prog_full[j] = 0; data_addr++;
                }
                flag = dev.USBASP_FUNC_DATA_TRANSFER_CMD(prog_full, 264);

                iProgressPercentage = (data_addr * 100) / 480480;
                BackgroundWorker1.ReportProgress(iProgressPercentage);

                prog_8[0] = dev.USBASP_FUNC_CHECK_CRC_L_CMD;
                prog_8[1] = dev.USBASP_FUNC_CHECK_CRC_M_CMD;

                if ((prog_8[0] == Convert.ToByte(CRC & 0xff)) && (prog_8[1]) == Convert.ToByte((CRC >> 8) & 0xff))
                {
                    flag = 0;
                }
                else
                {
                    flag = dev.USBASP_FUNC_READ_ERROR_CMD;
                }
                
                if (flag == 0)
                {
                    ProgStatus = "Program Successful, Programming time = " + Convert.ToString(TestTime) + " sec.";
                    MessageBox.Show("LS7 - TX4 TECH\r\nProgram Successful!!", "Program complete", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    BackgroundWorker1.ReportProgress(0);
                }
                else
                {
                    ProgStatus = "Program Fail, Programming time = " + Convert.ToString(TestTime) + " sec.";
                    MessageBox.Show("LS7 - TX4 TECH\r\nProgram Fail !!", "Program complete", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    BackgroundWorker1.ReportProgress(0);
                }
            }
        }
       

        /// <summary>
        /// Runs on the UI thread. 0 marks erasing, so any report that rounds down to 0 shows the
        /// erasing text; other values show the percentage and the seconds from TestTime.
        /// </summary>
        private void BackgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pgssProg.Value = e.ProgressPercentage;

            if (e.ProgressPercentage == 0)
            {
                txtStatus.Text = "-> Erasing Flash..., Programming time = " + Convert.ToString(TestTime) + " sec.";
            }
            else
            {
                txtStatus.Text = "-> Programming Flash " + Convert.ToString(e.ProgressPercentage) + "% , Programming time = " + Convert.ToString(TestTime) + " sec.";
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns: it shows ProgStatus, or the worker's error
        /// when DoWork threw, re-enables Program and stops the seconds counter.
        /// </summary>
        private void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            txtStatus.Text = e.Error == null ? ProgStatus : "Program Fail, " + e.Error.Message;
            cmdProg.Enabled = true;

            tmTest.Enabled = false;//End Programming time count
        }

        /// <summary>
        /// Ticks every 1000 ms as set in the designer, so TestTime counts whole seconds.
        /// </summary>
        private void tmTest_Tick(object sender, EventArgs e)
        {
            TestTime++;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void txtStatus_TextChanged(object sender, EventArgs e)
        {

        }        
    }
}
