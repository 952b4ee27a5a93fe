/*
 * Stand-in for the USBasp-style AVR programmer (AvrUsbDevice.ATMega16) that MellaNex drives.
 * There is no USB here: the device is present when the environment variable AVRUSB_DEVICE_IMAGE
 * names a file. The flash is kept in memory: an erase clears it, the first one-byte transfer after
 * the erase is the NAND/NOR mode, later transfers are appended, and reading the CRC low byte
 * writes the programmed image to that file. LED and clock commands change nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AvrUsbDevice
{
    public class ATMega16
    {
        private readonly string imagePath = Environment.GetEnvironmentVariable("AVRUSB_DEVICE_IMAGE");
        private readonly List<byte> flash = new List<byte>();
        private bool connected;
        private bool erased;
        private bool modeSet;
        /// <summary>
        /// 0:NAND, 1:NOR, as sent by the first one-byte transfer after an erase.
        /// </summary>
        private byte mode;
        private int errors;

        public ATMega16(ushort vid, ushort pid)
        {
        }

        public bool IsOpen()
        {
            return !string.IsNullOrEmpty(imagePath);
        }

        public int GREEN_ON { set { } }
        public int GREEN_OFF { set { } }
        public int RED_ON { set { } }
        public int RED_OFF { set { } }
        public int USBASP_FUNC_SETISPSCK_CMD { set { } }
        public int USBASP_FUNC_CONNECT_CMD { set { connected = true; } }
        public int USBASP_FUNC_DISCONNECT_CMD { set { connected = false; } }

        public int ERASE_FLASH_CMD
        {
            set
            {
                if (!connected) { errors++; return; }
                flash.Clear();
                erased = true;
                modeSet = false;
            }
        }

        /// <summary>
        /// Returns the number of bytes taken, or -1 when the device is not connected and erased.
        /// </summary>
        public int USBASP_FUNC_DATA_TRANSFER_CMD(byte[] data, int len)
        {
            if (!connected || !erased) { errors++; return -1; }
            if (!modeSet && len == 1)
            {
                mode = data[0];
                modeSet = true;
                return 1;
            }
            for (int i = 0; i < len; i++) flash.Add(data[i]);
            return len;
        }

        /// <summary>
        /// Bit 7 set: ready. The erase is done at once, so the device is always ready.
        /// </summary>
        public int USBASP_FUNC_READ_STATUS_CMD
        {
            get { return 0x80; }
        }

        public byte USBASP_FUNC_CHECK_CRC_L_CMD
        {
            get
            {
                File.WriteAllBytes(imagePath, flash.ToArray());
                return (byte)(Crc() & 0xff);
            }
        }

        public byte USBASP_FUNC_CHECK_CRC_M_CMD
        {
            get { return (byte)((Crc() >> 8) & 0xff); }
        }

        /// <summary>
        /// Number of commands refused since the device was opened; 0 means no fault.
        /// </summary>
        public int USBASP_FUNC_READ_ERROR_CMD
        {
            get { return errors; }
        }

        /// <summary>
        /// CRC-16 over the programmed bytes: reflected polynomial 0x8408, start 0, each byte fed
        /// from bit 7 down.
        /// </summary>
        private int Crc()
        {
            int crc = 0;
            foreach (byte b in flash)
            {
                for (int k = 7; k >= 0; k--)
                {
                    bool xor = ((crc ^ (b >> k)) & 1) == 1;
                    crc >>= 1;
                    if (xor) crc ^= 0x8408;
                }
            }
            return crc;
        }
    }
}
