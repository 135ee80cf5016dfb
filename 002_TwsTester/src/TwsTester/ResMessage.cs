namespace TwsTester
{
    /// <summary>
    /// One frame from the device ('P','I', event type, sequence and fragment flags, ..., length,
    /// payload), as ResBinParser.readNextMsg decodes it.
    /// </summary>
    public class ResMessage
    {
        public byte event_type;
        public string msg;
        /// <summary>
        /// The 12-byte frame header as dash-separated hex.
        /// </summary>
        public string header;
        public string msg_fixed_log;
        public string display_msg;
        public byte[] raw_data;
        public byte task;
        public byte task_level;
        public byte sequence_number;
        public FrameFlag ffalg;
        public MMI_P2P_STATE state;
        public byte state_profile;
        public byte[] state_all_279;

        /// <summary>
        /// The payload after the 10-byte header, or null when there is none.
        /// </summary>
        public byte[] getData()
        {
            return new ResReadInfo { result = raw_data }.getData();
        }

        public ResMessage copy()
        {
            return (ResMessage)MemberwiseClone();
        }
    }

    /// <summary>
    /// The fragment flags in the top two bits of frame byte 3.
    /// </summary>
    public enum FrameFlag
    {
        middle_fragments = 0x00,
        last_fragment = 0x40,
        first_fragment = 0x80,
        single_frame = 0xC0,
    }

    /// <summary>
    /// MMI states reported in event-7 frames, by the state code in frame byte 10.
    /// </summary>
    public enum MMI_P2P_STATE
    {
        USER_MMI_FSM_STATE_POWER_OFF = 0x01,
        TR_MMI_STATE_POWER_OFF = 0x11,
        PROFILE_UPDATE = 0x50,
        TR_ALL_STATE = 0x51,
        MMI_CMD_RESPONSE = 0x80,
    }
}
