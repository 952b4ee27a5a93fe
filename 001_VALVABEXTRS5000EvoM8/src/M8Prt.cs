/*
 * Wraps a native M8 protocol library and adds managed helpers that pack and unpack the byte
 * layouts carried in its payloads. InitM8Prt allocates the static m8_data record and the token
 * buffer. It must run before BuildConnectionRequest, UnpackConnectionRequest or UnpackData, which
 * hand those arrays to native code by their first element. Outgoing frames are built by
 * BuildM8Data into a caller buffer, and incoming frames are decoded by UnpackM8Data into the
 * shared static record that GetData returns. Key records are serialized in managed code as
 * fixed-width big-endian fields, and key ID lists as runs of 8-byte big-endian integers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

using VALVABEX.Utility;

namespace VALVABEX.TRS5000EvoM8
{
    public static class M8Prt
    {
        #region EXTERNAL// DLL M8 DEFINES

        private const int PRT_VERSION = 1;
        /// <summary>
        /// Sizes the transmit buffer, the credential block and the static payload array. The native
        /// build call takes no buffer capacity, so buffers handed to it are created at this size.
        /// </summary>
        public const int MAX_BUFFER_SIZE = 2048;
        private const int M8_HEADER_SIZE = 42;
        /// <summary>
        /// Byte length of the frame address, the session token and a key record's serial number;
        /// BuildConnectionRequest copies exactly this many serial characters.
        /// </summary>
        public const int SERIAL_LEN = 16;

        /* M8 commands codes definitions */
        public const ushort M8_ERROR = 0x0000;
        /// <summary>
        /// Command codes travel as a frame's DataType: BuildConnectionRequest sends
        /// M8_PORT_REQUEST, and UnpackConnectionRequest accepts only a frame that decodes as
        /// M8_PORT_REPLY.
        /// </summary>
        public const ushort M8_PORT_REQUEST = 0x0001;
        public const ushort M8_PORT_REPLY = 0x0002;
        public const ushort M8_CONFIG_REQUEST = 0x0003;
        public const ushort M8_CONFIG_REPLY = 0x0004;
        public const ushort M8_SAVE_CONFIG_REQUEST = 0x0005;
        public const ushort M8_ACK = 0x0006;
        public const ushort M8_CLIENT_DATA_PROCESS = 0x0007;
        public const ushort M8_CLIENT_STATUS_REQUEST = 0x0008;
        public const ushort M8_CLIENT_STATUS_REPLY = 0x0009;
        public const ushort M8_SERVER_POLL_REQUEST = 0x000a;
        public const ushort M8_SERVER_POLL_REPLY = 0x000b;
        public const ushort M8_SERVER_DATA_PROCESS_REQUEST = 0x000c;
        public const ushort M8_SERVER_DATA_PROCESS_REPLY = 0x000d;
        public const ushort M8_SERVER_SEND_DATA = 0x000e;
        public const ushort M8_CLOSE_CONNECTION = 0x000f;

        public const ushort M8_CLIENT_GET_KEY_LIST_REQUEST = 0x0010;
        public const ushort M8_CLIENT_GET_KEY_LIST_REPLY = 0x0011;
        public const ushort M8_GET_KEY_DATA_REQUEST = 0x0012;
        public const ushort M8_GET_KEY_DATA_REPLY = 0x0013;
        public const ushort M8_CLIENT_DEL_KEY_REQUEST = 0x0014;
        public const ushort M8_CLIENT_DEL_KEY_REPLY = 0x0015;
        public const ushort M8_CLIENT_SURVIVAL_REQUEST = 0x0016;
        public const ushort M8_CLIENT_SURVIVAL_REPLY = 0x0017;

        /* Errors */
        const byte M8_ERR_NONE = 0x0;
        const byte M8_ERR_INVALID_CRC = 0x1;
        const byte M8_ERR_INVALID_SIGN = 0x2;
        const byte M8_ERR_INVALID_HEADER = 0x3;
        const byte M8_ERR_UNKNOWN_DATA = 0x4;
        const byte M8_ERR_PAYLOAD_CORRUPTED = 0x5;
        const byte M8_ERR_BUFFER_SIZE = 0x6;
        const byte M8_ERR_INVALID_DATA = 0x7;
        const byte M8_ERR_INVALID_DATA_LEN = 0x8;

        /* flags definitions */
        const ushort M8_FLAG_INVALID_SIGN = 0x01;
        /// <summary>
        /// Each flag value is a distinct single bit, so several can be OR-ed into the Flags field
        /// of one frame.
        /// </summary>
        const ushort M8_FLAG_INVALID_CRC = 0x02;
        const ushort M8_FLAG_INVALID_HEADER = 0x04;
        const ushort M8_FLAG_ACK = 0x08;
        const ushort M8_FLAG_CONNECT = 0x10;
        const ushort M8_FLAG_DISCONNECT = 0x20;
        const ushort M8_FLAG_FIELD_NOT_PRESENT = 0x40;
        const ushort M8_FLAG_FIELD_BUSY = 0x80;
        const ushort M8_FLAG_SERVER_MAINT = 0x100;
        const ushort M8_FLAG_PAYLOAD_ENCRYPT = 0x200;
        const ushort M8_FLAG_ERROR_DECRYPT_PAYLOAD = 0x400;

        /* error codes for error reply */
        public const byte PORT_REQ_ERR_UNKNOWN = 0;
        public const byte PORT_REQ_ERR_MALFORM = 1;
        public const byte PORT_REQ_ERR_NOT_ENABLE = 2;
        public const byte PORT_REQ_ERR_NOT_ENABLE_M8 = 3;
        public const byte PORT_REQ_ERR_NOT_REGISTRED = 4;
        public const byte PORT_REQ_ERR_LOGIN_ERROR = 5;
        public const byte PORT_REQ_ERR_CODE = 6;
        public const byte PORT_REQ_ERR_ALREADY_REG = 7;

        /* check service type*/

        public const ushort SERV_TYPE_DST_40 = 0x01;
        /// <summary>
        /// Service types are single bits as well, so they can be combined into one mask.
        /// </summary>
        public const ushort SERV_TYPE_HT2 = 0x02;
        public const ushort SERV_TYPE_DST_80 = 0x04;
        public const ushort SERV_TYPE_M8 = 0x08;



        /* data structure exchanged */
        public struct m8_data
        {
            /// <summary>
            /// UnpackM8Data fills this record. Address and Payload are fixed-size arrays, so only
            /// the first Payload_Length payload bytes are meaningful.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = M8Prt.SERIAL_LEN)]
            public byte[] Address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_BUFFER_SIZE)]
            public byte[] Payload;
            public ushort Payload_Length;
            public ushort DataType;
            public ushort Flags;
            public byte Type;
        }

        /// <summary>
        /// Shared decode target that UnpackData and UnpackConnectionRequest overwrite on every
        /// call; BuildConnectionRequest also stores the outgoing serial in its Address.
        /// </summary>
        private static m8_data data;
        /// <summary>
        /// Zeroed SERIAL_LEN-byte buffer passed on calls made with UseToken 0, so the native side
        /// always receives a valid pointer.
        /// </summary>
        private static byte[] Token;

        [DllImport("M8Prt.dll")]
        static extern void CalcInitVector(uint seed, [In, Out] ref byte IVec);

        [DllImport("M8Prt.dll")]
        static extern IntPtr GetLibVersion();

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern IntPtr GetLibType();

        /// <summary>
        /// Field widths match the fixed slots that LocBuildKeyRecordPayload writes and
        /// LocUnpackKeyRecord reads; Pack = 1 removes padding whenever the struct itself is
        /// marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct record_data
        {
            public UInt64 IDUserKey;
            public UInt32 Status;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIAL_LEN)]
            public Byte[] SerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public Byte[] Chip_Data;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] Name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] Surname;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] Address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public Byte[] Phone;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] Email;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] CarModel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] CarMaker;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
            public Byte[] MechanicalCode;
            public Byte Sms_Use;
            public Byte Email_Use;
            public UInt32 ChipID;
            public UInt16 KeyType;
            public UInt32 KeyPos;
        };

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern UInt16 BuildKeyRecordPayload(ref record_data data, ref Byte Payload);

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern void UnpackKeyRecord(ref record_data data, ref Byte Payload, UInt16 Payload_Length);

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern UInt16 GetM8DataType(ref Byte Buffer, UInt16 DataLen, ref Byte M8_Error);

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern UInt16 UnpackM8Data(ref Byte Buffer, UInt16 DataLen, ref m8_data Data, UInt32 Seed, ref Byte M8_Error, Byte UseToken, ref Byte Token);

        [DllImport("M8Prt.dll", CharSet = CharSet.Ansi)]
        static extern UInt16 BuildM8Data(ref Byte Buffer, UInt16 DataType, ref Byte Address, UInt16 Flags, ref Byte Payload, UInt32 Seed, UInt16 Payload_Length, Byte UseToken, ref Byte Token, Byte Type);

        #endregion


        /// <summary>
        /// Until this runs, data.Address, data.Payload and Token are null, and taking ref x[0] on
        /// them throws. Calling it again discards the last decoded frame.
        /// </summary>
        public static void InitM8Prt()
        {
            data = new m8_data();
            data.Address = new byte[SERIAL_LEN];
            data.Payload = new byte[MAX_BUFFER_SIZE];
            Token = new byte[SERIAL_LEN];

        }

        /// <summary>
        /// The struct is returned by value, but its arrays are the same instances that the next
        /// decode overwrites. Copy the payload bytes out before another frame is unpacked.
        /// </summary>
        public static m8_data GetData()
        {
            return M8Prt.data;
        }

        public static string GetLibraryVersion()
        {
            return Helper.PtrToStringUtf8(GetLibVersion());
        }

        public static string GetLibraryType()
        {
            return Helper.PtrToStringUtf8(GetLibType());
        }

        /// <summary>
        /// Passing ref x[0] gives native code a pointer to the start of each array. Every array
        /// must be non-empty and large enough for what the library reads or writes, because no
        /// sizes are passed besides Payload_Length.
        /// </summary>
        public static UInt16 BuildData(ref byte[] Buffer, UInt16 DataType, ref byte[] Address, UInt16 Flags, ref byte[] Payload, UInt32 Seed, UInt16 Payload_Length, byte UseToken, ref byte[] Token, byte Type)
        {
            return M8Prt.BuildM8Data(ref Buffer[0], DataType, ref Address[0], Flags, ref Payload[0], Seed, Payload_Length, UseToken, ref Token[0], Type);
        }

        /// <summary>
        /// Decodes into the shared static record, not into a caller-owned one. The return value is
        /// the frame's data type, which callers compare against the command codes.
        /// </summary>
        public static UInt16 UnpackData(ref byte[] Buffer, UInt16 DataLen, UInt32 seed, ref byte m8Err, byte UseToken, ref byte[] Token)
        {
            return M8Prt.UnpackM8Data(ref Buffer[0], DataLen, ref data, seed, ref m8Err, UseToken, ref Token[0]);
        }

        /// <summary>
        /// Packs the credentials into a 128-byte block, with the username from offset 0 and the
        /// password from offset 64, both ASCII and zero-padded by the cleared buffer. For user "ab"
        /// and password "cd", bytes 0-1 and 64-65 are set and all other bytes stay zero. Each value
        /// must fit in its 64-byte half.
        /// </summary>
        public static byte[] BuildConnectionRequest(ref int DataLen, string Username, string Password, string SerialNum)
        {
            byte[] TXBuffer = new byte[MAX_BUFFER_SIZE];
            byte[] Pwd = new byte[MAX_BUFFER_SIZE];
            int i = 0;

            Array.Clear(Pwd, 0, Pwd.Length);

            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Username);
            for (i = 0; i < Username.Length; i++)
                Pwd[i] = bytes[i];

            bytes = System.Text.Encoding.ASCII.GetBytes(Password);
            i = 64;
            for (int x = 0; x < Password.Length; x++)
                Pwd[i++] = bytes[x];

            // Only the first SERIAL_LEN characters become the frame address, so SerialNum needs at
            // least 16 ASCII characters or the index runs past tmpbuff.
            byte[] tmpbuff = System.Text.Encoding.ASCII.GetBytes(SerialNum);
            for (i = 0; i < SERIAL_LEN; i++)
                data.Address[i] = tmpbuff[i];

            // Built with flags 0, seed 0 and UseToken 0; a token is only obtained later, from the
            // port reply.
            int pLen = M8Prt.BuildM8Data(ref TXBuffer[0], M8_PORT_REQUEST, ref data.Address[0], 0, ref Pwd[0], 0, 128, 0, ref Token[0], 0);
            // BuildM8Data returns an unsigned length, so only a zero length takes this branch and
            // yields null.
            if (pLen <= 0)
                return null;
            DataLen = pLen;
            // Trims the 2048-byte buffer to the frame length so the caller can send the array as
            // it is.
            Array.Resize(ref TXBuffer, pLen);
            return TXBuffer;
        }

        /// <summary>
        /// Expected reply payload is a 2-byte big-endian port, a 4-byte IPv4 address in network
        /// order, and then the 16-byte token, 22 bytes in all. The token array must hold at least
        /// SERIAL_LEN bytes.
        /// </summary>
        public static bool UnpackConnectionRequest(byte[] buff, int DataLen, ref int Port, ref string Address, ref byte[] token, ref byte RetCheckLogin)
        {

            byte err = 0;
            long tmp;
            int j = 0;
            long tmpaddress = 0;

            ushort dataType = M8Prt.UnpackM8Data(ref buff[0], (ushort)DataLen, ref data, 0, ref err, 0, ref Token[0]);
            // Any other data type counts as a login refusal, and the first payload byte is passed
            // back as its code.
            if (dataType != M8_PORT_REPLY)
            {
                RetCheckLogin = data.Payload[0];
                return false;
            }

            // Rejects payloads shorter than the 22 bytes read below or longer than the static
            // array.
            if (data.Payload_Length < 6 + SERIAL_LEN || data.Payload_Length > data.Payload.Length)
                return false;
            Port = data.Payload[j++];
            Port = Port << 8;
            Port |= data.Payload[j++];

            // The address is assembled most-significant byte first, so bytes 192, 168, 1, 10 give
            // tmpaddress 0xC0A8010A.
            tmp = data.Payload[j++];
            tmpaddress = tmp << 24;

            tmp = data.Payload[j++];
            tmpaddress |= tmp << 16;

            tmp = data.Payload[j++];
            tmpaddress |= tmp << 8;

            tmpaddress |= data.Payload[j++];
            // IPAddress(long) reads the value as its in-memory network-order bytes. On a
            // little-endian host the swap turns 0xC0A8010A into 0x0A01A8C0, which prints as
            // 192.168.1.10. The mask clears the sign extension that a negative swapped int would
            // carry into the long.
            IPAddress address = new IPAddress(0x00000000ffffffff & IPAddress.NetworkToHostOrder((int)tmpaddress));
            Address = address.ToString();
            for (int i = 0; i < SERIAL_LEN; i++)
            {
                token[i] = data.Payload[j++];
            }
            return true;
        }

        /// <summary>
        /// Returns exactly len bytes: the UTF-8 encoding followed by zeros. An encoding longer than
        /// len makes Array.Copy throw, so the text must fit the field width in bytes, not
        /// characters, and a null string throws in GetBytes.
        /// </summary>
        public static byte[] StringGetBytes(String str, int len)
        {
            byte[] ret = new byte[len];
            byte[] result = System.Text.Encoding.UTF8.GetBytes(str);

            Array.Copy(result, ret, result.Length);

            return ret;
        }

        /// <summary>
        /// Fills a record with IDUserKey and KeyPos set to 0, then serializes it with the managed
        /// LocBuildKeyRecordPayload, so Len receives the fixed record size of 1371. keyData.Data
        /// must hold at least 255 bytes and SerialNumber at least 16, because the serializer copies
        /// those widths by index. Every text field must be non-null.
        /// </summary>
        public static byte[] KeyDataToPayload(KeyData keyData, ref ushort Len, byte[] SerialNumber)
        {
            byte[] Payload = new byte[MAX_BUFFER_SIZE];
            record_data data = new record_data();

            data.IDUserKey = 0;
            data.SerialNumber = SerialNumber;
            data.Chip_Data = keyData.Data;
            data.Status = keyData.Status;
            data.Name = StringGetBytes(keyData.FirstName, 150);
            data.Surname = StringGetBytes(keyData.LastName, 150);
            data.Address = StringGetBytes(keyData.Address, 150);
            data.CarMaker = StringGetBytes(keyData.CarsMaker, 150);
            data.CarModel = StringGetBytes(keyData.CarModel, 150);
            data.MechanicalCode = StringGetBytes(keyData.MechanicalCode, 150);
            data.Email = StringGetBytes(keyData.Email, 150);
            data.Phone = StringGetBytes(keyData.PhoneNumber, 30);
            if (keyData.NotifyViaEmail)
                data.Email_Use = 1;
            else
                data.Email_Use = 0;
            if (keyData.NotifyViaSMS)
                data.Sms_Use = 1;
            else
                data.Sms_Use = 0;
            data.KeyType = keyData.KeyType;
            data.KeyPos = 0;

            Len = LocBuildKeyRecordPayload(ref data, Payload);

            return Payload;
        }

        /// <summary>
        /// Each array is pre-sized to its field width because LocUnpackKeyRecord writes into it by
        /// index rather than allocating. If the payload is shorter than a full record, the unpack
        /// returns early and KeyData is built from these zeroed buffers.
        /// </summary>
        public static KeyData PayloadToKeyData(ref byte[] payload, ushort Payload_Length)
        {
            KeyData keyData = new KeyData();
            record_data data = new record_data();

            data.IDUserKey = 0;
            data.Status = 0;
            data.SerialNumber = new byte[SERIAL_LEN];
            data.Chip_Data = new byte[255];
            data.Name = new byte[150];
            data.Surname = new byte[150];
            data.Address = new byte[150];

            data.Phone = new byte[30];
            data.Email = new byte[150];
            data.CarModel = new byte[150];
            data.CarMaker = new byte[150];
            data.MechanicalCode = new byte[150];
            data.Sms_Use = 0;
            data.Email_Use = 0;
            data.ChipID = 0;
            data.KeyType = 0;
            data.KeyPos = 0;

            LocUnpackKeyRecord(ref data, payload, Payload_Length);

            keyData.Data = data.Chip_Data;
            keyData.Status = data.Status;
            // Each text field is decoded over the first Helper.strLen bytes of its fixed-width
            // buffer rather than over the whole width.
            keyData.FirstName = System.Text.Encoding.UTF8.GetString(data.Name, 0, Helper.strLen(data.Name));
            keyData.LastName = System.Text.Encoding.UTF8.GetString(data.Surname, 0, Helper.strLen(data.Surname));
            keyData.Address = System.Text.Encoding.UTF8.GetString(data.Address, 0, Helper.strLen(data.Address));
            keyData.CarsMaker = System.Text.Encoding.UTF8.GetString(data.CarMaker, 0, Helper.strLen(data.CarMaker));
            keyData.CarModel = System.Text.Encoding.UTF8.GetString(data.CarModel, 0, Helper.strLen(data.CarModel));
            keyData.MechanicalCode = System.Text.Encoding.UTF8.GetString(data.MechanicalCode, 0, Helper.strLen(data.MechanicalCode));
            keyData.Email = System.Text.Encoding.UTF8.GetString(data.Email, 0, Helper.strLen(data.Email));
            keyData.PhoneNumber = System.Text.Encoding.UTF8.GetString(data.Phone, 0, Helper.strLen(data.Phone));
            // Only the byte value 1 turns a notification on; any other value reads as off.
            if (data.Email_Use == 1)
                keyData.NotifyViaEmail = true;
            else
                keyData.NotifyViaEmail = false;
            if (data.Sms_Use == 1)
                keyData.NotifyViaSMS = true;
            else
                keyData.NotifyViaSMS = false;
            keyData.KeyType = data.KeyType;
            // KeyPos is unsigned in the record, so in an unchecked context values above
            // int.MaxValue become negative after this cast.
            keyData.KeyPos = (int)data.KeyPos;

            return keyData;
        }

        /// <summary>
        /// Reads consecutive 8-byte big-endian IDs, taking the count from the smaller of the
        /// declared length and the array size. For 20 valid bytes, 20/8 gives 2 IDs and the last 4
        /// bytes are ignored; fewer than 8 bytes yields an empty list.
        /// </summary>
        public static List<UInt64> GetKeyListFromPayload(byte[] Payload, ushort Payload_Length)
        {
            List<UInt64> keyIDList = new List<UInt64>();
            int nKey = Math.Min(Payload_Length, Payload.Length) / 8;
            UInt64 id = 0;
            UInt64 tmp = 0;
            int j = 0;

            for (int i = 0; i < nKey; i++)
            {
                tmp = Payload[j++];
                id = tmp << 56;

                tmp = Payload[j++];
                id |= tmp << 48;

                tmp = Payload[j++];
                id |= tmp << 40;

                tmp = Payload[j++];
                id |= tmp << 32;

                tmp = Payload[j++];
                id |= tmp << 24;

                tmp = Payload[j++];
                id |= tmp << 16;

                tmp = Payload[j++];
                id |= tmp << 8;

                id |= Payload[j++];

                keyIDList.Add(id);
            }
            return keyIDList;
        }

        /// <summary>
        /// Writes from offset 0: an 8-byte ID, a 4-byte status, a 16-byte serial and 255 chip
        /// bytes. Then come name, surname and address at 150 bytes each, a 30-byte phone, and
        /// email, car model, car maker and mechanical code at 150 bytes each. Last are the SMS and
        /// email bytes, a 2-byte key type and a 4-byte key position. All integers are big-endian,
        /// the total is 1371 bytes, and ChipID has no slot. Each array field must be at least as
        /// long as its slot.
        /// </summary>
        public static UInt16 LocBuildKeyRecordPayload(ref record_data data, byte[] Payload)
        {
            UInt16 len = 0;

            Payload[len++] = (byte)((data.IDUserKey >> 56) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 48) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 40) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 32) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 24) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 16) & 0xff);
            Payload[len++] = (byte)((data.IDUserKey >> 8) & 0xff);
            Payload[len++] = (byte)(data.IDUserKey & 0xff);

            Payload[len++] = (byte)((data.Status >> 24) & 0xff);
            Payload[len++] = (byte)((data.Status >> 16) & 0xff);
            Payload[len++] = (byte)((data.Status >> 8) & 0xff);
            Payload[len++] = (byte)(data.Status & 0xff);

            for (int i = 0; i < SERIAL_LEN; i++)
                Payload[len++] = data.SerialNumber[i];

            for (int i = 0; i < 255; i++)
                Payload[len++] = data.Chip_Data[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.Name[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.Surname[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.Address[i];

            for (int i = 0; i < 30; i++)
                Payload[len++] = data.Phone[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.Email[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.CarModel[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.CarMaker[i];

            for (int i = 0; i < 150; i++)
                Payload[len++] = data.MechanicalCode[i];

            // The SMS byte comes before the email byte, and LocUnpackKeyRecord reads them in this
            // same order.
            Payload[len++] = data.Sms_Use;
            Payload[len++] = data.Email_Use;

            Payload[len++] = (byte)(data.KeyType >> 8);
            Payload[len++] = (byte)(data.KeyType);

            Payload[len++] = (byte)(data.KeyPos >> 24);
            Payload[len++] = (byte)(data.KeyPos >> 16);
            Payload[len++] = (byte)(data.KeyPos >> 8);
            Payload[len++] = (byte)(data.KeyPos);
            return len;
        }

        /// <summary>
        /// Reads the layout written by LocBuildKeyRecordPayload into the caller's preallocated
        /// arrays. If the payload is null, or if either the declared length or the array is shorter
        /// than one record, it returns and leaves data unchanged.
        /// </summary>
        public static void LocUnpackKeyRecord(ref record_data data, byte[] Payload, UInt16 Payload_Length)
        {
            int i = 0;
            int j = 0;
            UInt64 tmp = 0;
            // 8 + 4 + 16 + 255 + 450 + 30 + 600 + 2 + 2 + 4 = 1371, the same number of bytes that
            // LocBuildKeyRecordPayload writes.
            int recordLen = 8 + 4 + SERIAL_LEN + 255 + 150 * 3 + 30 + 150 * 4 + 2 + 2 + 4;

            if (Payload == null || Payload_Length < recordLen || Payload.Length < recordLen)
                return;

            // Each byte is widened to UInt64 before it is shifted. A byte promoted to int would
            // have its shift count taken modulo 32, so a shift by 56 would act as a shift by 24.
            tmp = Payload[j++];
            tmp <<= 56;
            data.IDUserKey = tmp;

            tmp = Payload[j++];
            tmp <<= 48;
            data.IDUserKey |= tmp;

            tmp = Payload[j++];
            tmp <<= 40;
            data.IDUserKey |= tmp;

            tmp = Payload[j++];
            tmp <<= 32;
            data.IDUserKey |= tmp;

            tmp = Payload[j++];
            tmp <<= 24;
            data.IDUserKey |= tmp;

            tmp = Payload[j++];
            tmp <<= 16;
            data.IDUserKey |= tmp;

            tmp = Payload[j++];
            tmp <<= 8;
            data.IDUserKey |= tmp;
            data.IDUserKey |= (UInt64)(Payload[j++] & 0xff);

            tmp = Payload[j++];
            tmp <<= 24;
            data.Status = (UInt32)tmp;

            tmp = Payload[j++];
            tmp <<= 16;
            data.Status |= (UInt32)tmp;

            tmp = Payload[j++];
            tmp <<= 8;
            data.Status |= (UInt32)tmp;
            data.Status |= (UInt32)(Payload[j++] & 0xff);

            for (i = 0; i < SERIAL_LEN; i++)
                data.SerialNumber[i] = Payload[j++];

            for (i = 0; i < 255; i++)
                data.Chip_Data[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.Name[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.Surname[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.Address[i] = Payload[j++];

            for (i = 0; i < 30; i++)
                data.Phone[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.Email[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.CarModel[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.CarMaker[i] = Payload[j++];

            for (i = 0; i < 150; i++)
                data.MechanicalCode[i] = Payload[j++];

            data.Sms_Use = Payload[j++];
            data.Email_Use = Payload[j++];

            // Key type and key position are read big-endian, in the same way as the status.
            tmp = Payload[j++];
            data.KeyType = (UInt16)(tmp << 8);
            data.KeyType |= Payload[j++];

            tmp = Payload[j++];
            data.KeyPos = (UInt32)(tmp << 24);
            tmp = Payload[j++];
            data.KeyPos |= (UInt32)(tmp << 16);
            tmp = Payload[j++];
            data.KeyPos |= (UInt32)(tmp << 8);
            data.KeyPos |= Payload[j++];
        }

    }
}
