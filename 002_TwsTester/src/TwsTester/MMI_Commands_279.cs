/*
 * Defines the byte command codes for MMI actions and for the USR entries, as plain constants with
 * no behaviour. The codes are grouped into ranges by topic: power and pairing start at 0x00, calls
 * and voice audio at 0x10, playback at 0x30, group role switch at 0x40, DSP features at 0x50,
 * profile selection at 0x70, tones and modes at 0x80, maintenance at 0xE0, and the USR entries at
 * 0xF1. Because they are const bytes, they are compiled into each caller and can be used directly
 * as switch labels or written straight into a byte buffer.
 */
namespace TwsTester
{
	/// <summary>
	/// Holds only public const byte fields, and no two fields share a value, so a received code
	/// maps back to at most one name. Some values between the ranges have no constant here, for
	/// example 0x0A to 0x0C, 0x22 to 0x2F, 0x69 to 0x6F and 0x88 to 0xDF.
	/// </summary>
	public class MMI_Commands_279
	{
		/// <summary>
		/// Zero is the empty action, so a zero-filled buffer reads as APP_MMI_NONE.
		/// </summary>
		public const byte APP_MMI_NONE						= 0x00;//< MMI_NONE
																   //Power key & Pairing key
		public const byte APP_MMI_POWER_ON_PRESS			= 0x01;//< MMI_SYS_POWER_ON_PRESS
		public const byte APP_MMI_POWER_OFF_PRESS			= 0x02;//< MMI_SYS_POWER_OFF_PRESS
		public const byte APP_MMI_POWER_ON_PAIRING_PRESS	= 0x03;//< MMI_SYS_POWER_ON_PAIRING_PRESS
		public const byte APP_MMI_POWER_ON_RELEASE			= 0x04;//< MMI_SYS_POWER_ON_RELEASE
		public const byte APP_MMI_POWER_ON_PAIRING_RELEASE	= 0x05;//< MMI_SYS_POWER_ON_PAIRING_RELEASE
		public const byte APP_MMI_POWER_OFF_RELEASE			= 0x06;//< MMI_SYS_POWER_OFF_RELEASE
		public const byte APP_MMI_LEGACY_LINK_BACK			= 0x07;//< MMI_LEGACY_LINKBACK
		public const byte APP_MMI_LINK_BACK_ALL				= 0x08;//< MMI_LINKBACK_ALL
		public const byte APP_MMI_ENTER_PAIRING				= 0x09;//< MMI_ENTER_PAIRING
		/// <summary>
		/// Jumps to 0x0D after ENTER_PAIRING at 0x09, so this class defines nothing for the values
		/// in between.
		/// </summary>
		public const byte APP_MMI_FORCE_POWER_OFF_FOR_OTA_REBOOT = 0x0D;//< MMI_FORCE_POWER_OFF_FOR_OTA_REBOOT

		//Phone message
		public const byte APP_MMI_VOICE_RECONGNITION_TOGGLE	= 0x10;//< MMI_VOICE_RECONGNITION_TOGGLE
		public const byte APP_MMI_LAST_NUMBER_REDIAL		= 0x11;//< MMI_LAST_NUMBER_REDIAL
		public const byte APP_MMI_REJECT_INCOMING_CALL		= 0x12;//< MMI_REJECT_INCOMING_CALL
		public const byte APP_MMI_ANSWER_CALL				= 0x13;//< MMI_ANSWER_CALL
		public const byte APP_MMI_TERMINATE_CALL			= 0x14;//< MMI_TERMINATE_CALL
		public const byte APP_MMI_CALL_TRANSFER				= 0x15;//< MMI_CALL_TRANSFER
		public const byte APP_MMI_RELEASE_HELD_OR_WAITING_CALL = 0x16;//< MMI_RELEASE_HELD_OR_WAITING_CALL
		public const byte APP_MMI_SWITCH_TO_SECOND_CALL		= 0x17;//< MMI_SWITCH_TO_SECOND_CALL
		public const byte APP_MMI_RELEASE_ACTIVE_CALL_ACCEPT_HELD_OR_WAITING_CALL = 0x18;//< MMI_RELEASE_ACTIVE_CALL_ACCEPT_HELD_OR_WAITING_CALL
		public const byte APP_MMI_JOIN_TWO_CALLS			= 0x19;//< MMI_JOIN_TWO_CALLS
		/// <summary>
		/// Mute on, off and toggle are consecutive (0x1a, 0x1b, 0x1c). The SCO codes at 0x1f to
		/// 0x21 and the DSP and mode features further down follow the same on, off, toggle order.
		/// </summary>
		public const byte APP_MMI_MIC_MUTE_ON				= 0x1a;//< MMI_MIC_MUTE_ON
		public const byte APP_MMI_MIC_MUTE_OFF				= 0x1b;//< MMI_MIC_MUTE_OFF
		public const byte APP_MMI_MIC_MUTE_TOGGLE			= 0x1c;
		public const byte APP_MMI_VOL_UP					= 0x1d;//< MMI_PHONE_VOL_UP
		public const byte APP_MMI_VOL_DOWN					= 0x1e;//< MMI_PHONE_VOL_DOWN
		public const byte APP_MMI_CREATE_SCO				= 0x1f;//< MMI_HF_CREATE_SCO
		public const byte APP_MMI_DISC_SCO					= 0x20;//< MMI_HF_DISC_SCO
		public const byte APP_MMI_CREATE_DISC_SCO_TOGGLE	= 0x21;//< MMI_HF_CREATE_DISC_SCO_TOGGLE

		//A2dp or Avrcp
		public const byte APP_MMI_PLAY						= 0x30;//< MMI_AV_PLAY
		public const byte APP_MMI_PAUSE						= 0x31;//< MMI_AV_PAUSE
		public const byte APP_MMI_PLAY_PAUSE_TOGGLE			= 0x32;//< MMI_AV_PLAY_PAUSE_TOGGLE
		public const byte APP_MMI_STOP						= 0x33;//< MMI_AV_STOP
		public const byte APP_MMI_FORWARD					= 0x34;//< MMI_AV_FORWARD
		public const byte APP_MMI_BACKWARD					= 0x35;//< MMI_AV_BACKWARD

		//Group role switch
		public const byte APP_MMI_GRS_ENTER_PAIRING_MODE	= 0x40;//< MMI_GRS_ENTER_PAIRING_MODE
		public const byte APP_MMI_GRS_EXIT_PAIRING_MODE		= 0x41;//< MMI_GRS_EXIT_PAIRING_MODE
		public const byte APP_MMI_GRS_PAIRING_TOGGLE		= 0x42;//< MMI_GRS_PAIRING_TOGGLE
		public const byte APP_MMI_GRS_CREATE_CONNECTION		= 0x43;//< MMI_GRS_CREATE_CONNECTION
		public const byte APP_MMI_GRS_DISC_CONNECTION		= 0x44;//< MMI_GRS_DISC_CONNECTION
		public const byte APP_MMI_GRS_CONNECTION_TOGGLE		= 0x45;//< MMI_GRS_CONNECTION_TOGGLE
		public const byte APP_MMI_GRS_HANDOVER				= 0x46;//< MMI_GRS_HANDOVER

		//DSP
		public const byte APP_MMI_DSP_SPK_NR_ON				= 0x50;//< MMI_DSP_SPK_NR_ON
		public const byte APP_MMI_DSP_SPK_NR_OFF			= 0x51;//< MMI_DSP_SPK_NR_OFF
		public const byte APP_MMI_DSP_SPK_NR_TOGGLE			= 0x52;//< MMI_DSP_SPK_NR_TOGGLE
		public const byte APP_MMI_DSP_MIC_NR_ON				= 0x53;//< MMI_DSP_MIC_NR_ON
		public const byte APP_MMI_DSP_MIC_NR_OFF			= 0x54;//< MMI_DSP_MIC_NR_OFF
		public const byte APP_MMI_DSP_MIC_NR_TOGGLE			= 0x55;//< MMI_DSP_MIC_NR_TOGGLE

		public const byte APP_MMI_DSP_ANC_ON				= 0x56;//< MMI_DSP_ANC_ON
		public const byte APP_MMI_DSP_ANC_OFF				= 0x57;//< MMI_DSP_ANC_OFF
		public const byte APP_MMI_DSP_ANC_TOGGLE			= 0x58;//< MMI_DSP_ANC_TOGGLE
		public const byte APP_MMI_DSP_ANC_NEXT				= 0x59;//< MMI_DSP_ANC_NEXT
		public const byte APP_MMI_DSP_ANC_LAST				= 0x5A;//< MMI_DSP_ANC_LAST
		public const byte APP_MMI_DSP_AEC_ON				= 0x5B;//< MMI_DSP_AEC_ON
		public const byte APP_MMI_DSP_AEC_OFF				= 0x5C;//< MMI_DSP_AEC_OFF
		public const byte APP_MMI_DSP_AEC_TOGGLE			= 0x5D;//< MMI_DSP_AEC_TOGGLE
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON		= 0x5E;//< MMI_DSP_HEAR_THROUGH_ON
		public const byte APP_MMI_DSP_HEAR_THROUGH_OFF		= 0x5F;//< MMI_DSP_HEAR_THROUGH_OFF
		public const byte APP_MMI_DSP_HEAR_THROUGH_TOGGLE	= 0x60;//< MMI_DSP_HEAR_THROUGH_TOGGLE
		public const byte APP_MMI_DSP_EQ_ON					= 0x61;//< MMI_DSP_EQ_ON
		public const byte APP_MMI_DSP_EQ_OFF				= 0x62;//< MMI_DSP_EQ_OFF
		public const byte APP_MMI_DSP_EQ_TOGGLE				= 0x63;//< MMI_DSP_EQ_TOGGLE
		public const byte APP_MMI_DSP_EQ_NEXT				= 0x64;//< MMI_DSP_EQ_NEXT
		public const byte APP_MMI_DSP_EQ_LAST				= 0x65;//< MMI_DSP_EQ_LAST
		public const byte APP_MMI_DSP_SURROUND_ON			= 0x66;//< MMI_DSP_EQ_SURROUND_ON
		public const byte APP_MMI_DSP_SURROUND_OFF			= 0x67;//< MMI_DSP_EQ_SURROUND_OFF
		public const byte APP_MMI_DSP_SURROUND_TOGGLE		= 0x68;//< MMI_DSP_EQ_SURROUND_TOGGLE

		/// <summary>
		/// A profile code is the base plus the profile number: ANC profile n is 0x70 + n and
		/// hear-through profile n is 0x78 + n, so profile 3 gives 0x73 and 0x7B. Only profiles 0 to
		/// 7 fit, because 0x78 begins the hear-through set and 0x80 begins the next block.
		/// </summary>
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_0		= 0x70;//< MMI_DSP_ANC_ON_PROFILE_0
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_1		= 0x71;//< MMI_DSP_ANC_ON_PROFILE_1
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_2		= 0x72;//< MMI_DSP_ANC_ON_PROFILE_2
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_3		= 0x73;//< MMI_DSP_ANC_ON_PROFILE_3
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_4		= 0x74;//< MMI_DSP_ANC_ON_PROFILE_4
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_5		= 0x75;//< MMI_DSP_ANC_ON_PROFILE_5
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_6		= 0x76;//< MMI_DSP_ANC_ON_PROFILE_6
		public const byte APP_MMI_DSP_ANC_ON_PROFILE_7		= 0x77;//< MMI_DSP_ANC_ON_PROFILE_7
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_0 = 0x78;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_0
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_1 = 0x79;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_1
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_2 = 0x7A;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_2
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_3 = 0x7B;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_3
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_4 = 0x7C;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_4
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_5 = 0x7D;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_5
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_6 = 0x7E;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_6
		public const byte APP_MMI_DSP_HEAR_THROUGH_ON_PROFILE_7 = 0x7F;//< MMI_DSP_HEAR_THROUGH_ON_PROFILE_7

		//Other
		public const byte APP_MMI_TONE_ENABLE				= 0x80;//< MMI_MMI_TONE_ENABLE
		public const byte APP_MMI_TONE_DISABLE				= 0x81;//< APP_MMI_TONE_DISABLE
		public const byte APP_MMI_TONE_TOGGLE				= 0x82;//< MMI_TONE_TOGGLE
		public const byte APP_MMI_LANGUAGE_CHANGE			= 0x83;//< MMI_LANGUAGE_CHANGE
		public const byte APP_MMI_GAMING_MODE_ON			= 0x84;//< MMI_GAMING_MODE_ON
		public const byte APP_MMI_GAMING_MODE_OFF			= 0x85;//< MMI_GAMING_MODE_OFF
		public const byte APP_MMI_GAMING_MODE_TOGGLE		= 0x86;//< MMI_GAMING_MODE_TOGGLE
		public const byte APP_MMI_POWERON_INCOMPLETE		= 0x87;//< MMI_POWERON_INCOMPLETE

		public const byte APP_MMI_CHK_FW_VERSION			= 0xE0;//< MMI_CHK_FW_VERSION
		public const byte APP_MMI_ENABLE_DUT				= 0xE1;//< MMI_ENABLE_DUT
		public const byte APP_MMI_DELETE_GRS_INFO			= 0xE2;//< MMI_DELETE_GRS_INFO
		public const byte APP_MMI_DELETE_PAIRED_INFO		= 0xE3;//< MMI_DELETE_PAIRED_INFO
		public const byte APP_MMI_FACTORY_RESET				= 0xE4;//< MMI_FACTORY_RESET
		/// <summary>
		/// VP_ENABLE at 0xF0 sits directly below the USR range, which makes 0xF0 the highest
		/// APP_MMI code.
		/// </summary>
		public const byte APP_MMI_VP_ENABLE					= 0xF0;//< MMI_VP_ENABLE

		//USR_ADP
		public const byte USR_USER_POWER_ON_RTS				= 0xF1;
		public const byte USR_USER_RESET_DTR				= 0xF2;
		public const byte USR_RTS_10						= 0xF3;
		public const byte USR_DTR_10						= 0xF4;
		public const byte USR_RTS_01						= 0xF5;
		public const byte USR_DTR_01						= 0xF6;
		public const byte USR_RTS_1							= 0xF7;
		public const byte USR_DTR_1							= 0xF8;
		public const byte USR_RTS_0							= 0xF9;
		public const byte USR_DTR_0							= 0xFA;
	}
}
