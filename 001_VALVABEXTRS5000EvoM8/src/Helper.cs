using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VALVABEX.Utility
{
    public static class Helper
    {
        // Reads a zero-terminated UTF-8 string from native memory.
        public static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return "";
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0)
                len++;
            byte[] buffer = new byte[len];
            Marshal.Copy(ptr, buffer, 0, len);
            return Encoding.UTF8.GetString(buffer);
        }

        // Length of a zero-terminated byte string: up to the first zero byte, or the whole array.
        public static int strLen(byte[] buffer)
        {
            int len = Array.IndexOf(buffer, (byte)0);
            return len < 0 ? buffer.Length : len;
        }
    }
}
