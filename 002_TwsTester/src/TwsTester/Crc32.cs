/*
 * Bitwise CRC with a caller-chosen start value; empty data returns that value unchanged.
 */
namespace TwsTester
{
    public static class Crc32
    {
        /// <summary>
        /// CRC-32/MPEG-2: polynomial 0x04C11DB7, no reflection, no final XOR.
        /// </summary>
        public static uint crc32_mpeg2(byte[] data, uint init)
        {
            uint crc = init;
            foreach (byte b in data)
            {
                crc ^= (uint)b << 24;
                for (int i = 0; i < 8; i++)
                {
                    // Example: byte 0x01 with init 0 shifts up to 0x80000000 in seven steps, and
                    // the eighth step gives 0x04C11DB7.
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            return crc;
        }
    }
}
