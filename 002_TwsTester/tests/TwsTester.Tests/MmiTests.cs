/*
 * Checks MMI handling through a live Device. It registers for MMI reports, sends key commands and
 * reads back the state events and volume indices that the device reports. State events come in on
 * DeviceObj's thread, so the tests either lock a shared list or wait on a captured result with
 * SpinWait.SpinUntil. registerMMI(true) is called before any command so that the resulting state
 * reports are delivered.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 6: MMI key events and state.
    /// </summary>
    public class MmiTests
    {
        [Fact]
        public void RegisteredMmiReportsPowerOff()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                List<ResMessage> states = new List<ResMessage>();
                dev.MMIStateEvent += (s, rm) => { lock (states) states.Add(rm); };

                // Registering first matters, because otherwise the power-off state report that the
                // test waits for would not be raised as an MMIStateEvent.
                Assert.True(dev.registerMMI(true));
                Assert.True(dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS));

                Assert.True(SpinWait.SpinUntil(() => { lock (states) return states.Exists(rm => rm.state == MMI_P2P_STATE.TR_MMI_STATE_POWER_OFF); }, 3000));
                // IsPowerOn is checked only after the power-off state has been seen, so by then
                // the state has already changed it.
                Assert.False(dev.IsPowerOn);
                Assert.Contains(states, rm => rm.display_msg == "PowerOffState");
            }
        }

        [Fact]
        public void AllStateReportIsDecoded()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                ResMessage report = null;
                // Only the TR_ALL_STATE report is kept; the state events caused by answering the
                // call are ignored.
                dev.MMIStateEvent += (s, rm) => { if (rm.state == MMI_P2P_STATE.TR_ALL_STATE) report = rm; };
                dev.registerMMI(true);
                dev.send_MMI_command(MMI_Commands_279.APP_MMI_ANSWER_CALL);
                dev.send_MMI_command(MMI_Commands.MMI_GET_ALL_STATE);

                Assert.True(SpinWait.SpinUntil(() => report != null, 3000));
                // After answering a call, the three state bytes read 1, 1, 0, and the message text
                // shows the same bytes as two-digit hex joined by dashes.
                Assert.Equal(new byte[] { 1, 1, 0 }, report.state_all_279);
                Assert.EndsWith("MMI_STATE[TR_ALL_STATE:01-01-00]", report.msg);
            }
        }

        /// <summary>
        /// Before chip 279, 0xFB-0xFE step the volumes through the device's own volume report.
        /// </summary>
        [Fact]
        public void VolumeStepsFollowTheDevicesVolume()
        {
            using (Device device = new Device(Device.Chip267))
            {
                DeviceObj dev = device.Connect();
                // On chip 267 the index read with false starts at 8 and the one read with true at
                // 10.
                Assert.Equal(8, dev.get_MMI_CUR_VOL_IDX(false));
                Assert.Equal(10, dev.get_MMI_CUR_VOL_IDX(true));

                Assert.True(dev.send_MMI_command(MMI_Commands.MMI_VOL_UP));
                Assert.True(dev.send_MMI_command(MMI_Commands.MMI_SCO_VOL_DOWN));

                // MMI_VOL_UP raises the false index from 8 to 9, and MMI_SCO_VOL_DOWN lowers the
                // true index from 10 to 9, so each command moves only its own volume, by one step.
                Assert.Equal(9, dev.get_MMI_CUR_VOL_IDX(false));
                Assert.Equal(9, dev.get_MMI_CUR_VOL_IDX(true));
                Assert.Equal("MMI_VOL_UP", MMI_Commands.getCmdName(0xFB));
                Assert.Equal("USR_RTS_1", MMI_Commands.getCmdName(0xF7));
            }
        }

        [Fact]
        public void UnknownUserCommandIsRefused()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // The refusal carries the caller's label after "no_response : ", so the message
                // shows which user command got no answer.
                Assert.Equal("no_response : probe", Assert.Throws<System.Exception>(() => dev.send_MMI_user_command("probe", 0x0050)).Message);
            }
        }
    }
}
