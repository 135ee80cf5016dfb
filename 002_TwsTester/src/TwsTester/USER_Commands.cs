/*
 * Defines the user command IDs as byte constants and maps an ID back to the name of its constant.
 */
using DorriLia;
namespace TwsTester
{
    public class USER_Commands
    {
        public const byte get_bd_addr = 0x01;

        public const byte get_tws_info = 0x02;
        public const byte set_tws_info = 0x03;

        public const byte enter_pairing = 0x04;
        public const byte exec_tws_pair = 0x05;


        public const byte start_bt = 0x06;

        public const byte stop_bt = 0x07;

        public const byte send_mmi_event = 0x08;

        public const byte get_bt_status = 0x09;


        public const byte reset = 0x0a;

        public const byte restore_defaults = 0x0b;

        public const byte enter_dut_in_hid_mode = 0x0c;


        public const byte send_vad_cmd = 0x20;


        public const byte send_d25_cmd = 0x30;
        public const byte send_gs_headtrack_cmd = 0x40;

        /// <summary>
        /// Scans the public fields of this class by reflection and returns the name of the first
        /// whose value equals cmd, so 0x05 gives exec_tws_pair; an ID with no constant gives
        /// "UNKNOW".
        /// </summary>
        public static string getCmdName(byte cmd)
        {

            foreach (System.Reflection.MemberInfo mi in typeof(USER_Commands).GetMembers())
            {
                if (mi.MemberType == System.Reflection.MemberTypes.Field)
                {
                    if ((byte)typeof(USER_Commands).GetField(mi.Name).GetValue(null) == cmd)
                    {
                        return mi.Name;

                    }
                }
            }

            return "UNKNOW";
        }

    }




}
