using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace TwsTester
{
    internal static class Utils
    {
        /// <summary>
        /// Splits buf into chunks of batchSize bytes. With pad, the last chunk is filled up to a
        /// whole batch with 0xFF.
        /// </summary>
        public static List<List<byte>> formBatch(byte[] buf, int batchSize, bool pad)
        {
            List<List<byte>> batches = new List<List<byte>>();
            for (int i = 0; i < buf.Length; i += batchSize)
            {
                List<byte> batch = buf.Skip(i).Take(batchSize).ToList();
                while (pad && batch.Count < batchSize)
                {
                    batch.Add(0xFF);
                }
                batches.Add(batch);
            }
            return batches;
        }

        /// <summary>
        /// Most significant byte first: 0x01020304 gives "1.2.3.4".
        /// </summary>
        public static string uintToVersionText(uint version)
        {
            byte[] bytes = BitConverter.GetBytes(version);
            Array.Reverse(bytes);
            return toVersionText(bytes);
        }

        /// <summary>
        /// Each byte as a decimal field: 01 02 0A gives "1.2.10".
        /// </summary>
        public static string toVersionText(byte[] bytes)
        {
            return string.Join(".", bytes);
        }

        /// <summary>
        /// Hex text to bytes, most significant first. Spaces, colons, dashes and "0x" prefixes
        /// between the bytes are ignored: "11 22 33" and "112233" give the same bytes.
        /// </summary>
        public static byte[] fromStr(string hex)
        {
            string digits = hex.Replace("0x", "").Replace("0X", "");
            digits = new string(digits.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray());
            if (digits.Length % 2 != 0)
            {
                throw new FormatException("hex_length_error : " + hex);
            }
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(digits.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// A Bluetooth address in the device's byte order, last written byte first:
        /// "11:22:33:44:55:66" gives 66 55 44 33 22 11. Anything but six two-digit hex bytes
        /// throws.
        /// </summary>
        public static byte[] toBdAddr(string bd_addr)
        {
            string[] parts = bd_addr.Split(':');
            if (parts.Length != 6 || parts.Any(p => p.Length != 2))
            {
                throw new FormatException("bd_addr_format_error : " + bd_addr);
            }
            return parts.Select(p => Convert.ToByte(p, 16)).Reverse().ToArray();
        }

        /// <summary>
        /// The device stores the address reversed: 66 55 44 33 22 11 gives "11:22:33:44:55:66".
        /// </summary>
        public static string getBdAddrText(byte[] stored)
        {
            return BitConverter.ToString(stored.Reverse().ToArray()).Replace("-", ":");
        }

        public static bool isSame(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Exactly length bytes: data, then fill.
        /// </summary>
        public static byte[] fillData(byte[] data, int length, byte fill)
        {
            byte[] buf = Enumerable.Repeat(fill, length).ToArray();
            Array.Copy(data, buf, Math.Min(data.Length, length));
            return buf;
        }

        /// <summary>
        /// Pads list in place to a multiple of alignment.
        /// </summary>
        public static void fourBytesAlignment(List<byte> list, int alignment = 4, byte fill = 0xFF)
        {
            while (list.Count % alignment != 0)
            {
                list.Add(fill);
            }
        }

        /// <summary>
        /// A zero-padded UTF-8 field, without its trailing NULs.
        /// </summary>
        public static string getUTF8(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }

        /// <summary>
        /// ASCII text up to the first NUL.
        /// </summary>
        public static string getASCII(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes).Split('\0')[0];
        }

        /// <summary>
        /// The host's serial port names, sorted.
        /// </summary>
        public static string[] getPortSorted()
        {
            string[] ports = SerialPort.GetPortNames();
            Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            return ports;
        }
    }
}
