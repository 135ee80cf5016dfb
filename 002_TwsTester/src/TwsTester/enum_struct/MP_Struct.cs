/*
 * Record type ids for the MP settings area, where each record is a one-byte type followed by a
 * two-byte length and its value.
 */
namespace TwsTester.enum_struct
{
    public class MP_Struct
    {
        //type(byte 1) + length(ushort 2)
        public const byte MP_IDS_BD = 0x1;
        public const byte MP_IDS_COMMODITY_SN = 193;//0xC1
        public const byte MP_IDS_TEST_STATION_INFO = 194;//0xC2
        public const byte MP_IDS_PRODUCT_TYPE_ID = 195;//0xC3
        public const byte MP_IDS_MODEL_ID = 196;//0xC4
        public const byte MP_IDS_EDITION_ID = 197;//0xC5
        public const byte MP_IDS_TEST_TOOL_INFO = 208;//0xD0
        public const byte MP_IDS_ENC_MIC_GAIN_CAL = 213;//0xD5
    }
}
