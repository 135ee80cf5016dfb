using System.Linq;
using System.Reflection;

namespace TwsTester
{
    /// <summary>
    /// The MMI commands of the chips before 279, as DeviceObj sends them. Once IS_279 is set, names
    /// come from MMI_Commands_279; before that, a code this table lacks is named from that table.
    /// </summary>
    public class MMI_Commands
    {
        public const byte MMI_SET_VOL_IDX = 0x30;
        public const byte MMI_SET_SCO_VOL_IDX = 0x31;
        public const byte MMI_GET_STATE = 0x41;
        public const byte MMI_GET_CUR_VOL_IDX = 0x42;
        public const byte MMI_GET_ALL_STATE = 0x71;
        public const byte MMI_VOL_UP = 0xFB;
        public const byte MMI_VOL_DOWN = 0xFC;
        public const byte MMI_SCO_VOL_UP = 0xFD;
        public const byte MMI_SCO_VOL_DOWN = 0xFE;

        /// <summary>
        /// Stays set for the process: every later command name comes from the 279 table.
        /// </summary>
        public static bool IS_279 = false;

        public static string getCmdName(byte cmd)
        {
            string name = IS_279 ? null : findName(typeof(MMI_Commands), cmd);
            return name ?? findName(typeof(MMI_Commands_279), cmd) ?? "UNKNOW";
        }

        private static string findName(System.Type table, byte cmd)
        {
            return table.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(byte) && (byte)f.GetValue(null) == cmd)
                .Select(f => f.Name)
                .FirstOrDefault();
        }
    }
}
