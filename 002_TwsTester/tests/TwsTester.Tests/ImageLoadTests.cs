/*
 * Checks that each firmware updater accepts images of its own kind and rejects the rest, using
 * only image and script files and no HID device. The two version arrays below differ only in their
 * second field, 2 against 100. Rejections surface either as AW_Exception with an error code or as
 * a plain Exception with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VELROVIO;
using ZENLEVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 15 (and the image loading of jobs 12 and 13): the updaters accept only images of their
    /// kind, before any HID call.
    /// </summary>
    public class ImageLoadTests
    {
        private static readonly byte[] Headset = { 2, 2, 1, 0, 0, 3 };
        private static readonly byte[] Dongle = { 2, 100, 1, 0, 0, 3 };

        [Fact]
        public void CombinedUpdaterTakesAHeadsetAndADongleImage()
        {
            AW_FWUpdate update = AW_FWUpdate.getDefault();
            // Slot 1 takes the headset version and slot 2 the dongle version.
            update.setAWHeadsetImage1(Images.Full(false, Headset, 1));
            update.setAWHeadsetImage2(Images.Full(false, Dongle, 1));

            Assert.Equal(AW_ErrorCode.not_headset_image, Assert.Throws<AW_Exception>(() => update.setAWHeadsetImage1(Images.Full(false, Dongle, 1))).ErrorCode);
            Assert.Equal("Not AW Headset Image : 2.2.1.0.0.3", Assert.Throws<AW_Exception>(() => update.setAWHeadsetImage2(Images.Full(false, Headset, 1))).Message);
            // A file holding only a CUST_DEFAULT image is not an AW image at all.
            Assert.Equal("Not AW Image", Assert.Throws<AW_Exception>(() => update.setAWHeadsetImage1(Images.CustDefault(false).ToArray())).Message);
        }

        /// <summary>
        /// The downloader reads the versions out of the receiver's script; a script whose image
        /// is missing is not a USB image. An update of the receiver alone looks for the receiver.
        /// </summary>
        [Fact]
        public void ReceiverImageIsCheckedByTheDownloader()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The script names its image by a relative file name, so the current directory is set
            // to where the files are written.
            Directory.SetCurrentDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "receiver.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(dir, "receiver.scr"), "Image = receiver.bin\nFirmware Version = 1.4.2\nCust. Version = 0.9\n");
            File.WriteAllText(Path.Combine(dir, "lost.scr"), "Image = lost.bin\nFirmware Version = 1.4.2\n");
            List<string> steps = new List<string>();
            AW_FWUpdate update = AW_FWUpdate.getDefault();
            update.onFWUpdateMessageEvent += steps.Add;

            update.setHoltekDongleImage(Path.Combine(dir, "receiver.scr"));
            Assert.Equal(new[] { "receiver.scr : FW Version=1.4.2", "receiver.scr : Cust. Version=0.9" }, steps);
            // lost.bin is never written, so that script is refused as a USB image.
            Assert.Equal(AW_ErrorCode.not_usb_image, Assert.Throws<AW_Exception>(() => update.setHoltekDongleImage(Path.Combine(dir, "lost.scr"))).ErrorCode);
            // Unsubscribed so that later steps don't add to the list.
            update.onFWUpdateMessageEvent -= steps.Add;

            update.clearAWHeadsetImage1();
            update.clearAWHeadsetImage2();
            // With both headset images cleared, only the receiver is updated; none is attached, so
            // the call reports device_not_found.
            Assert.Equal(AW_ErrorCode.device_not_found, Assert.Throws<AW_Exception>(() => update.update()).ErrorCode);
            update.setHoltekDongleImage(null);
        }

        [Fact]
        public void HidUpdatersTakeImagesOfTheirKind()
        {
            AW_HID_OTA ota = new AW_HID_OTA();
            Assert.Equal("Headset Right (1.0.0.2)", ota.setAWHeadsetImage1(Images.Full(true, Headset, 0x01000002)));
            Assert.Equal("Dongle (0.0.0.1)", ota.setAWDongleImage(Images.Full(false, Dongle, 1)));
            Assert.Equal("Not AW Dongle Image : 2.2.1.0.0.3", Assert.Throws<Exception>(() => ota.setAWDongleImage(Images.Full(false, Headset, 1))).Message);

            AW_HID_Enduro enduro = new AW_HID_Enduro();
            byte[] audio = Images.Code(FileSystemTable.ImageName.AUDIO_DATA, new byte[] { 1, 3, 0, 0, 0, 0 }, 0x00020001, 64).ToArray();
            // The label keeps two spaces after "Audio Data", and 0x00020001 shows as 0.2.0.1.
            Assert.Equal("Audio Data  (0.2.0.1)", enduro.setAWHeadsetImage(audio));
            Assert.Equal("Not VELVEREN Headset Image : 2.100.1.0.0.3", Assert.Throws<Exception>(() => enduro.setAWHeadsetImage(Images.Full(false, Dongle, 1))).Message);
        }
    }
}
