/*
 * Checks how DeviceObj turns raw device output into messages, both through a live link and by
 * feeding ResBinParser directly. The live tests subscribe with collect, then poll the shared list
 * with SpinWait.SpinUntil, because events come in on DeviceObj's own thread. The parser test hands
 * over a hand-built byte stream in two pieces and checks the message text, the fragment flags and
 * the state fields, and that no bytes are left over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TwsTester.ota_rd;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 10: decoding the device's log and event stream.
    /// </summary>
    public class LogStreamTests
    {
        private static readonly string TracerFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EarbudDevice.tracer.txt");

        /// <summary>
        /// The returned list starts empty and fills later from the event thread, so every reader
        /// must take the same lock as the handler; each entry reads as "event_type:msg".
        /// </summary>
        private static List<string> collect(DeviceObj dev)
        {
            List<string> msgs = new List<string>();
            dev.AllDataEvent += (s, list) => { lock (msgs) msgs.AddRange(list.Select(rm => rm.event_type + ":" + rm.msg)); };
            return msgs;
        }

        [Fact]
        public void FixedFormatLogsAreDecodedThroughTheTracerDatabase()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                List<string> msgs = collect(dev);
                dev.send_OTA_CMD_GET_BATTERY();
                // Before a tracer database is loaded, fixed-format logs still arrive, but only as
                // entries that start with the NOT_IN_TRACER_DATABASE tag.
                Assert.True(SpinWait.SpinUntil(() => { lock (msgs) return msgs.Any(m => m.StartsWith("2:[NOT_IN_TRACER_DATABASE]")); }, 3000));

                dev.loadTracerDatabase(TracerFile);
                dev.send_OTA_CMD_GET_BATTERY();
                dev.send_OTA_CMD_GRS_STATUS();
                // Only the GRS line is waited for; the battery check right after relies on that
                // reply having come in before the later command's.
                Assert.True(SpinWait.SpinUntil(() => { lock (msgs) return msgs.Contains("2:grs_status=2 agent=L"); }, 3000));
                Assert.Contains("2:battery=3950 mV", msgs);
                Assert.DoesNotContain("2:miss_data", msgs);
            }
        }

        [Fact]
        public void HearingAidNotifyFollowsAParameterUpdate()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                ResMessage notify = null;
                dev.onHAMessageNotify += (s, rm) => notify = rm;

                // Writing a HA_Parameter image of 40 zero bytes is what makes the device send the
                // hearing-aid notify that the test waits for.
                dev.writeFlashOTA2(new ReadImageFile(Images.Data(FileSystemTable.ImageName.HA_Parameter, new byte[40]).ToArray(), true).getImageList(false));

                Assert.True(SpinWait.SpinUntil(() => notify != null, 3000));
                Assert.Equal(0x41, notify.getData()[0]);
            }
        }

        /// <summary>
        /// Builds a device frame with a 10-byte header whose byte 8 holds the payload length and
        /// whose byte 9 is always 0, so payloads here must stay under 256 bytes. For example,
        /// frame(0x02, 0xC0, 0, 0, 'u', 'p') is 14 bytes long with byte 8 set to 4.
        /// </summary>
        private static byte[] frame(byte evt, byte sequence, params byte[] payload)
        {
            return new byte[] { 0x50, 0x49, evt, sequence, 0, 0, 0, 0, (byte)payload.Length, 0 }.Concat(payload).ToArray();
        }

        [Fact]
        public void ParserSplitsTheStreamIntoMessages()
        {
            ResBinParser parser = new ResBinParser();
            parser.setLog(LogBinMsg.getLog());
            // The two leading bytes come before any header and must be skipped; the parser's first
            // message must still be "up".
            byte[] stream = new byte[] { 0x11, 0x22 }
                .Concat(frame(0x02, 0xC0, 0, 0, (byte)'u', (byte)'p'))
                .Concat(frame(0x02, 0x82, 0, 0, (byte)'x'))
                .Concat(frame(0x07, 0x41, 0x50, 0x05))
                .Concat(frame(0x0B, 0x00, 0x41, 0x00)).ToArray();
            bool pulse = false;

            // The first 20 bytes hold the 2 stray bytes, the whole 14-byte first frame and 4 bytes
            // of the 13-byte second frame, so that partial frame must wait in the buffer until the
            // second addBuf.
            parser.addBuf(stream.Take(20).ToArray());
            List<ResMessage> first = parser.readNextMsg(ref pulse);
            parser.addBuf(stream.Skip(20).ToArray());
            List<ResMessage> rest = parser.readNextMsg(ref pulse);

            Assert.Equal(new[] { "up" }, first.Select(rm => rm.msg));
            // A miss_data entry has to come before "x". Going by the flags asserted below,
            // sequence 0x82 marks a first fragment, 0x41 a last fragment and 0x00 a middle one.
            Assert.Equal(new[] { "miss_data", "x" }, rest.Take(2).Select(rm => rm.msg));
            Assert.Equal(FrameFlag.first_fragment, rest[1].ffalg);
            Assert.Equal(MMI_P2P_STATE.PROFILE_UPDATE, rest[2].state);
            Assert.Equal(5, rest[2].state_profile);
            Assert.Equal(FrameFlag.last_fragment, rest[2].ffalg);
            Assert.Equal(FrameFlag.middle_fragments, rest[3].ffalg);
            Assert.Equal(0, parser.getBufCount());
        }
    }
}
