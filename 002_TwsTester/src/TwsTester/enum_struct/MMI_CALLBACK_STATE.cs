using System;
using System.Linq;

namespace TwsTester.enum_struct
{
    /// <summary>
    /// Decodes the state reported by an event-7 frame: byte 10 is the state code; a profile
    /// update carries the profile state in byte 11, and the 279 all-state report one state byte
    /// for each item from byte 11 on.
    /// </summary>
    public class MMI_CALLBACK_STATE
    {
        public static MMI_P2P_STATE toMMIState(byte[] rawFrame)
        {
            return rawFrame.Length > 10 ? (MMI_P2P_STATE)rawFrame[10] : 0;
        }

        public static byte getProfileState(byte[] rawFrame)
        {
            return rawFrame.Length > 11 ? rawFrame[11] : (byte)0;
        }

        public static byte[] toMMIState_279_all(byte[] rawFrame)
        {
            return rawFrame.Skip(11).ToArray();
        }

        public static string getStateText(ResMessage rm)
        {
            if (rm.state == MMI_P2P_STATE.PROFILE_UPDATE)
            {
                return rm.state + ":0x" + rm.state_profile.ToString("X2");
            }
            if (rm.state == MMI_P2P_STATE.TR_ALL_STATE)
            {
                return rm.state + ":" + BitConverter.ToString(rm.state_all_279);
            }
            return rm.state.ToString();
        }
    }
}
