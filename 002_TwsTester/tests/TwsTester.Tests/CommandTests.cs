/*
 * Each test starts a Device process, connects a DeviceObj to it over loopback TCP and drives one
 * command family. It checks the replies, the events raised from the reader, and the exceptions
 * thrown on misuse or out-of-order calls. Events arrive asynchronously, so the tests wait on them
 * with SpinUntil for up to three seconds.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 7: DSP, touch, RF test, head-tracking, VAD and D25 commands.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void DspCommandIsAcceptedAndTraced()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                string trace = null;
                dev.onDSPLogEvent += (s, msg) => trace = msg;

                Assert.True(dev.send_DSP_Command("DSP_SET_GAIN", 0x10, 3, 500));
                Assert.True(SpinWait.SpinUntil(() => trace != null, 3000));
                // The trace text echoes the command code and both parameters as sent.
                Assert.Equal("dsp_cmd=0x10 params=3,500", trace);
            }
        }

        [Fact]
        public void TouchTestReportsLive()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                ResMessage report = null;
                dev.onTouchLiveReport += (s, rm) => report = rm;

                dev.send_TOUCH_command(Touch_Commands.TOUCH_TEST_MODE_test_start);
                ResReadInfo baseCount = dev.send_TOUCH_command(Touch_Commands.TOUCH_TEST_GET_BASE_CNT);

                Assert.True(SpinWait.SpinUntil(() => report != null, 3000));
                // The live report's data bytes 1-2 and the base-count result bytes 13-14 are read
                // as UInt16 in machine byte order.
                Assert.Equal(0x0240, BitConverter.ToUInt16(report.getData(), 1));
                Assert.Equal(0x0200, BitConverter.ToUInt16(baseCount.result, 13));
                // 0x77 is not a touch command and is refused with an exception.
                Assert.Throws<Exception>(() => dev.send_TOUCH_command(0x77));
            }
        }

        [Fact]
        public void RfTransmitTestStartsAndEndsOnce()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                dev.send_RF_TEST_CMD_RF_TX_TEST_START(39, 7, 1);
                // A second start while a test runs and a second end after it stopped both throw,
                // so start and end must alternate.
                Assert.Throws<Exception>(() => dev.send_RF_TEST_CMD_RF_TX_TEST_START(39, 7, 1));
                dev.send_RF_TEST_CMD_RF_TX_TEST_END();
                Assert.Throws<Exception>(() => dev.send_RF_TEST_CMD_RF_TX_TEST_END());
            }
        }

        [Fact]
        public void SensorRecordingNeedsInit()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // Recording before send_VAD_init gets no reply and fails with this message; after
                // init and an axis choice it succeeds.
                Assert.Equal("no_reply_event : VAD_start", Assert.Throws<Exception>(() => dev.send_VAD_start_record(true, 300)).Message);
                dev.send_VAD_init(true, 0x20000000, 0x1000);
                dev.send_VAD_set_axis(2);
                dev.send_VAD_start_record(true, 1000);

                dev.send_GS_Headtrack_init(0x20001000, 0x800, 3, 5);
                dev.send_GS_Headtrack_start_record(1000);
                Assert.Equal(0x6B, dev.send_GS_Headtrack_get_register(0x0F));
                Assert.Equal(3, dev.send_GS_Headtrack_get_register(0x10));
            }
        }

        [Fact]
        public void D25ParametersRoundTrip()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // The bytes 1 to 32 are all distinct, so any reordering or truncation on the round
                // trip fails the equality.
                byte[] parameters = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                dev.send_D25_set_tpy_parameters(1, parameters);
                Assert.Equal(parameters, dev.send_D25_get_tpy_parameters(1));

                dev.send_VAD_init(false, 0x20000000, 0x1000);
                dev.send_VAD_start_record(false, 1000);
                // Exactly 32 bytes are required; 31 is refused with this message.
                Assert.Equal("parameters must be 32 bytes", Assert.Throws<Exception>(() => dev.send_D25_set_tpy_parameters(1, new byte[31])).Message);
            }
        }
    }
}
