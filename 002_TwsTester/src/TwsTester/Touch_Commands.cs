/*
 * Byte codes for touch test commands: five sequential ones at 0x01 to 0x05 and two mode codes at
 * 0x67 and 0x88.
 */
using System;

namespace TwsTester
{
	public class Touch_Commands
	{

		public const Byte		TOUCH_TEST_MODE_test_start = 0x01;
		public const Byte		TOUCH_TEST_MODE_test_stop = 0x02;
		public const Byte		TOUCH_TEST_MODE_calibration = 0x03;
		public const Byte		TOUCH_TEST_GET_BASE_CNT = 0x04;
		public const Byte		TOUCH_TEST_INITIALIZE = 0x05;
		public const byte		TOUCH_TEST_MODE_MONITOR_CUS = 0x67;
		public const byte		TOUCH_TEST_MODE_IDLE = 0x88;
	}
}
