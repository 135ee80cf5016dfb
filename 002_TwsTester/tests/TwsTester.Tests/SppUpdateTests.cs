/*
 * Drives AW_WIN_SPP through a full headset update. Each test points BTH_PAIRED_DEVICES at a
 * Device, opens by Bluetooth address and loads image files written to the temp folder. Then it
 * checks the update result code, the progress and the versions reported afterwards. The tests also
 * cover how images are checked against each other and against the chip, and the codes returned
 * when the device is on a call or the update is aborted. Files with the same name in the temp
 * folder are overwritten by each test that writes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using TwsTester.enum_struct;
using VELROVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 14: a headset updated over Bluetooth SPP with AW_WIN_SPP, through the Bluetooth
    /// stand-in to the device stand-in.
    /// </summary>
    public class SppUpdateTests
    {
        private const string Address = "11:22:33:44:55:66";
        private static readonly byte[] Headset = { 2, 2, 1, 0, 0, 3 };

        /// <summary>
        /// Any return code other than 0 from open_ex fails the test here, so every caller starts
        /// with a working link.
        /// </summary>
        private static AW_WIN_SPP open(Device device)
        {
            Environment.SetEnvironmentVariable("BTH_PAIRED_DEVICES", Address + "=127.0.0.1:" + device.Port);
            AW_WIN_SPP spp = new AW_WIN_SPP();
            Assert.Equal(0, spp.open_ex(Address));
            return spp;
        }

        /// <summary>
        /// Writes the bytes to a fixed name in the temp folder and returns its path. Repeated names
        /// overwrite the earlier file.
        /// </summary>
        private static string file(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void OpenAndReadVersions()
        {
            using (Device device = new Device())
            {
                AW_WIN_SPP spp = open(device);
                Assert.True(spp.isConnected(Address));
                Assert.False(spp.isConnected("11:22:33:44:55:99"));
                // Before any update the MCU_CODE version reads as empty, and the smallest customer
                // version is uint.MaxValue.
                Assert.Equal("", spp.AW_GET_VERSION("MCU_CODE"));
                Assert.Equal(uint.MaxValue, spp.AW_GET_CUST_VERSION_SMALLEST_UINT());
                Assert.Equal(AW_SPP.GRS_STATUS.GRS_L, spp.AW_SPP_GET_GRS_STATUS());
                spp.close();

                // A three-part address gives -4, while a well-formed address that is not paired
                // gives -2.
                Assert.Equal(-4, spp.open_ex("11:22:33"));
                Assert.Equal(-2, spp.open_ex("11:22:33:44:55:99"));
            }
        }

        [Fact]
        public void UpdateBothBudsWithAHandover()
        {
            using (Device device = new Device())
            {
                AW_WIN_SPP spp = open(device);
                // Each byte of the version number becomes one dotted field, most significant
                // first, so 0x01000008 is shown as 1.0.0.8.
                Assert.Equal("Headset Right (1.0.0.8)", spp.setAWHeadsetImage1(file("right.img", Images.Full(true, Headset, 0x01000008))));
                Assert.Equal("Headset Left (1.0.0.7)", spp.setAWHeadsetImage2(file("left.img", Images.Full(false, Headset, 0x01000007))));

                Assert.Equal(0, spp.update_ex());

                Assert.Equal(100, spp.getProgress());
                Assert.Equal("1.0.0.8", spp.Headset_new_version);
                // After updating both buds, the GRS status moves from left to right, which is the
                // handover named in the test.
                Assert.Equal(AW_SPP.GRS_STATUS.GRS_R, spp.AW_SPP_GET_GRS_STATUS());
                Assert.Equal("1.0.0.8", spp.AW_GET_CUST_VERSION("MCU_CODE"));
                // The MCU_CODE version is the six Headset bytes joined with dots.
                Assert.Equal("2.2.1.0.0.3", spp.AW_GET_VERSION("MCU_CODE"));
                spp.close();
            }
        }

        [Fact]
        public void UpdateAudioDataAlone()
        {
            byte[] audio = Images.Code(FileSystemTable.ImageName.AUDIO_DATA, new byte[] { 1, 3, 0, 0, 0, 0 }, 0x00020001, 3000).ToArray();
            using (Device device = new Device())
            {
                AW_WIN_SPP spp = open(device);
                // The label has two spaces before the version, and 0x00020001 reads as 0.2.0.1.
                Assert.Equal("Audio Data  (0.2.0.1)", spp.setAWHeadsetImage(audio));
                int progress = -1;
                // Polls getProgress in a tight loop and keeps the highest value seen, so a reading
                // of 100 shows that progress reached its end even if a later reading differs.
                Thread watch = new Thread(() => { while (progress < 100) progress = Math.Max(progress, spp.getProgress()); }) { IsBackground = true };
                watch.Start();

                Assert.Equal(0, spp.update_ex());

                // Join is capped at 3000 ms, so a progress value that never reaches 100 fails on
                // the next assert instead of hanging the test.
                watch.Join(3000);
                Assert.Equal(100, progress);
                Assert.Equal("0.2.0.1", spp.AW_GET_CUST_VERSION("AUDIO_DATA"));
                spp.close();
            }
        }

        [Fact]
        public void ImagesAreCheckedAgainstEachOtherAndTheChip()
        {
            string left = file("left.img", Images.Full(false, Headset, 1));
            using (Device device = new Device(Device.Chip327))
            {
                AW_WIN_SPP spp = open(device);
                // A null path gives an empty label, and checkImage then throws because no image is
                // loaded.
                Assert.Equal("", spp.setAWHeadsetImage1(null));
                Assert.Throws<Exception>(() => spp.checkImage());

                spp.setAWHeadsetImage1(left);
                spp.setAWHeadsetImage2(left);
                Assert.Equal("Headset1 image and Headset2 image should not be same side (Left)", Assert.Throws<Exception>(() => spp.checkImage()).Message);

                spp.setAWHeadsetImage2(null);
                // The left image alone passes the side check but fails against chip 327.
                Assert.Equal("Image file version and this Chip not match", Assert.Throws<Exception>(() => spp.checkImage()).Message);

                string audio = file("audio.img", Images.Code(FileSystemTable.ImageName.AUDIO_DATA, new byte[] { 1, 3, 0, 0, 0, 0 }, 1, 100).ToArray());
                // An AUDIO_DATA file is not accepted as a Headset1 image, and the error is raised
                // by the setter itself.
                Assert.Equal("Not VELVEREN Headset Image File", Assert.Throws<Exception>(() => spp.setAWHeadsetImage1(audio)).Message);
                spp.close();
            }
        }

        /// <summary>
        /// An update on a call (the device answers ERASE with 0xFD) returns -7; an aborted one -5.
        /// </summary>
        [Fact]
        public void UpdateOnACallOrAbortedReturnsItsCode()
        {
            string left = file("left.img", Images.Full(false, Headset, 1));
            using (Device device = new Device(Device.Chip279, "--standalone"))
            {
                // A separate link answers a call first, so the Device is on a call before
                // AW_WIN_SPP opens.
                using (TcpClient link = new TcpClient("127.0.0.1", device.Port))
                {
                    DeviceObj call = device.Closed(new DeviceObj());
                    call.enableNetworkStreamMode(link.GetStream());
                    call.send_MMI_command(MMI_Commands_279.APP_MMI_ANSWER_CALL);
                    call.close();
                }

                AW_WIN_SPP spp = open(device);
                spp.setAWHeadsetImage1(left);
                // The device answers ERASE with 0xFD while on a call, and update_ex turns that
                // into -7.
                Assert.Equal(-7, spp.update_ex());

                // abort is static, so it is called on the type before the second update_ex, which
                // then returns -5.
                AW_WIN_SPP.abort();
                Assert.Equal(-5, spp.update_ex());
                spp.close();
            }
        }
    }
}
