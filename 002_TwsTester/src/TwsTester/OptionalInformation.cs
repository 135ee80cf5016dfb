using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TwsTester
{
    /// <summary>
    /// The optional data after a 48-byte code header (_image_offset bytes): items of id (1 byte),
    /// length (1 byte) and data, up to an id of 0xFF or the end. Item 7 is the customer version,
    /// a little-endian word.
    /// </summary>
    public class OptionalInformation
    {
        private const byte ID_CUSTOMER_VERSION = 7;
        private const byte ID_END = 0xFF;

        private readonly List<KeyValuePair<byte, byte[]>> _items = new List<KeyValuePair<byte, byte[]>>();

        public string display_text = "";

        public OptionalInformation()
        {
        }

        /// <summary>
        /// With isShowAll, display_text also lists the items it has no name for, in hex.
        /// </summary>
        public OptionalInformation(byte[] data, bool isShowAll)
        {
            int pos = 0;
            while (pos + 2 <= data.Length && data[pos] != ID_END && pos + 2 + data[pos + 1] <= data.Length)
            {
                _items.Add(new KeyValuePair<byte, byte[]>(data[pos], data.Skip(pos + 2).Take(data[pos + 1]).ToArray()));
                pos += 2 + data[pos + 1];
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<byte, byte[]> item in _items)
            {
                if (item.Key == ID_CUSTOMER_VERSION && item.Value.Length == 4)
                {
                    sb.Append("customer_version=").Append(Utils.uintToVersionText(BitConverter.ToUInt32(item.Value, 0))).Append(Environment.NewLine);
                }
                else if (isShowAll)
                {
                    sb.Append("item_").Append(item.Key).Append("=").Append(BitConverter.ToString(item.Value)).Append(Environment.NewLine);
                }
            }
            display_text = sb.ToString();
        }

        public void addData(int id, byte[] data)
        {
            _items.Add(new KeyValuePair<byte, byte[]>((byte)id, data));
        }

        /// <summary>
        /// Exactly length bytes: the items, then the filler (0x00 with isFillZero, else 0xFF).
        /// </summary>
        public byte[] toBytes(int length, bool isFillZero)
        {
            List<byte> list = new List<byte>();
            foreach (KeyValuePair<byte, byte[]> item in _items)
            {
                list.Add(item.Key);
                list.Add((byte)item.Value.Length);
                list.AddRange(item.Value);
            }
            if (list.Count > length)
            {
                throw new Exception("optional_data_exceed_length=" + length);
            }
            return Utils.fillData(list.ToArray(), length, isFillZero ? (byte)0x00 : ID_END);
        }

        /// <summary>
        /// 0 when the data has no customer version.
        /// </summary>
        public uint getCustomerVersion()
        {
            foreach (KeyValuePair<byte, byte[]> item in _items)
            {
                if (item.Key == ID_CUSTOMER_VERSION && item.Value.Length == 4)
                {
                    return BitConverter.ToUInt32(item.Value, 0);
                }
            }
            return 0;
        }
    }
}
