/*
 * Exercises the image tools without a device. ReadImageFile splits a file into its images, and the
 * header types read and rewrite CRCs and versions. Cust_Image renames a device. VersionCheckUtil
 * and PartNameUtil decide which chip, project and IC type a version string belongs to. Images come
 * from the Images helper, so each expected length, CRC and version follows from the inputs given
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwsTester.enum_struct;
using TwsTester.ota_rd;
using VELROVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Jobs 16-18: parse and inspect image files, rewrite and repack them, and the chip and image
    /// compatibility rules.
    /// </summary>
    public class ImageToolTests
    {
        private static readonly byte[] Headset = { 2, 2, 1, 0, 0, 3 };

        [Fact]
        public void InspectAFullImage()
        {
            byte[] full = Images.Full(true, Headset, 0x01020304);
            ReadImageFile rif = new ReadImageFile(full, true);

            Assert.True(rif.isFullImage());
            Assert.Equal(Cust_Image.DeviceRight, rif.getDeviceLR());
            Assert.False(rif.isLeft());
            // The full image holds exactly these two images, CUST_DEFAULT first.
            Assert.Equal(new[] { FileSystemTable.ImageName.CUST_DEFAULT, FileSystemTable.ImageName.MCU_CODE }, rif._listImageInfo.Select(ii => ii.name).ToArray());
            Assert.Equal(1640, rif.getFullImageLength(false));
            Assert.Equal("1.2.3.4", AW_UTIL.AW_GET_IMAGE_CUST_VERSION(full, "MCU_CODE"));
            Assert.Equal(0x01020304u, AW_UTIL.AW_GET_IMAGE_CUST_VERSION_UINT(full, "MCU_CODE"));
            // An image the file lacks gives an empty string, not an error.
            Assert.Equal("", AW_UTIL.AW_GET_IMAGE_CUST_VERSION(full, "DSP_CODE"));

            fs_code_image_header_t code = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE)._code_image_header;
            Assert.Equal("2.2.1.0.0.3", code.ToVersionString());
            Assert.Equal(VersionCheckUtil.FORMAT_VERSION_CRC32, code._version);
            Assert.Contains("customer_version=1.2.3.4", code.optional_data);
            Assert.Equal("Earbud", Cust_Image.getDeviceName(rif.getImageInfo(FileSystemTable.ImageName.CUST_DEFAULT).data));
            // The first 32 bytes of a full image are its header; the constructor refuses 31.
            Assert.Equal(mmi_db.dao.C_PROJECT.project_id_279c, new FullImageHeader(full.Take(32).ToArray())._project_id);
        }

        [Fact]
        public void ImageListsLeaveOutProductionDataAndRemovedImages()
        {
            // Three images appended one after another.
            List<byte> file = new List<byte>(Images.CustDefault(false));
            file.AddRange(Images.Data(FileSystemTable.ImageName.MP_DATA, new byte[8]));
            file.AddRange(Images.Data(FileSystemTable.ImageName.AUDIO_DATA, new byte[12]));
            ReadImageFile rif = new ReadImageFile(file.ToArray(), true);

            Assert.False(rif.isFullImage());
            // MP_DATA is counted only when true is passed: 2 images without it, 3 with it.
            Assert.Equal(2, rif.getImageList(false).Count);
            Assert.Equal(3, rif.getImageList(true).Count);
            Assert.Equal(new[] { FileSystemTable.ImageName.AUDIO_DATA }, rif.getImageListByteName(AW_ImageName.AUDIO_DATA).Select(ii => ii.name).ToArray());
            rif.remove(FileSystemTable.ImageName.AUDIO_DATA);
            Assert.Null(rif.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA));
            // After AUDIO_DATA is removed, the remaining images measure 76 bytes.
            Assert.Equal(76, rif.getFullImageLength(false));
            // 40 zero bytes parsed with false are refused.
            Assert.Throws<Exception>(() => new ReadImageFile(new byte[40], false));
        }

        [Fact]
        public void SetDeviceNameRoundTrip()
        {
            byte[] cust = Images.CustDefault(false).ToArray();
            byte[] renamed = Cust_Image.setDeviceName(cust, "Bürotelefon");

            Assert.Equal("Bürotelefon", Cust_Image.getDeviceName(renamed));
            // Renaming keeps the image length, and a 49-character name throws.
            Assert.Equal(cust.Length, renamed.Length);
            Assert.Equal(0xA021, BitConverter.ToUInt16(renamed, 6));
            Assert.Throws<Exception>(() => Cust_Image.setDeviceName(cust, new string('x', 49)));
        }

        /// <summary>
        /// A version-4 code image is rewritten to the CRC32 format with its data padded to 4
        /// bytes; its CRCs are written anew.
        /// </summary>
        [Fact]
        public void AlignmentAndTheV4ToV5Rewrite()
        {
            fs_code_image_header_t code = fs_code_image_header_t.toDefault("MCU");
            // 1021 is not a multiple of 4, so alignment rounds it up to 1024 (1021 + 3).
            code._image_length = 1021;
            code._optional_data = new OptionalInformation().toBytes(16, false);
            List<byte> image = new List<byte>(code.toBytes());
            image.AddRange(Enumerable.Repeat((byte)0x5A, 1021));
            ImageStruct.computeCRC_IMG_CODE(image, true, false);

            // fourBytesAlignment keeps the version-4 format and rewrites the length to 1024 and
            // the encrypted-data CRC16 to 0x5A60.
            List<byte> aligned = ImageLenFourByteAlignment.fourBytesAlignment(image);
            fs_code_image_header_t a = fs_code_image_header_t.read(new BinaryReader(new MemoryStream(aligned.ToArray())));
            Assert.Equal(1024u, a._image_length);
            Assert.Equal(4, a._version);
            Assert.Equal(0x5A60, a._image_encrypt_crc16);

            // toV4FormatV5 switches to the CRC32 format, pads the whole result to a multiple of 4
            // and writes a new header CRC16.
            byte[] v5 = ImageLenFourByteAlignment.toV4FormatV5(image.ToArray());
            fs_code_image_header_t b = fs_code_image_header_t.read(new BinaryReader(new MemoryStream(v5)));
            Assert.Equal(VersionCheckUtil.FORMAT_VERSION_CRC32, b._version);
            Assert.Equal(0, v5.Length % 4);
            Assert.Equal(0x8A52, b._crc16);

            // changeToCodeHeaderImage wraps a data image in a code header; the parsed result keeps
            // its DSP_PARAM name and gains a code header.
            List<byte> wrapped = ImageLenFourByteAlignment.changeToCodeHeaderImage(Images.Data(FileSystemTable.ImageName.DSP_PARAM, new byte[10]));
            ReadImageFile.ImageInfo info = new ReadImageFile(wrapped.ToArray(), false)._listImageInfo.Single();
            Assert.Equal(FileSystemTable.ImageName.DSP_PARAM, info.name);
            Assert.NotNull(info._code_image_header);
        }

        [Fact]
        public void FullImageHeaderCrc()
        {
            FullImageHeader header = new FullImageHeader();
            header._project_id = mmi_db.dao.C_PROJECT.project_id_327;
            header.computeCRC();
            // computeCRC writes the header CRC16 at byte offset 12; for project 327 with the other
            // fields at their defaults, it is 0x1D6E.
            Assert.Equal(0x1D6E, BitConverter.ToUInt16(header.toImageData(), 12));
            Assert.Throws<Exception>(() => new FullImageHeader(new byte[31]));
        }

        /// <summary>
        /// Job 18: which image a chip takes.
        /// </summary>
        [Fact]
        public void ChipAndImageCompatibility()
        {
            // These chip and version pairs pass without throwing. Mismatches throw with a message
            // naming the series or the unknown version.
            VersionCheckUtil.checkChipImageVersion(Device.Chip279, "2.2.1.0.0.3");
            VersionCheckUtil.checkChipImageVersion(Device.Chip327, "4.1.0.0.0.0");
            VersionCheckUtil.checkChipImageVersion(VersionCheckUtil.CHIP_ID_VERSION_279_A, "2.1.0.0.0.0");
            Assert.Equal("DUT Not PAU18xx Series", Assert.Throws<Exception>(() => VersionCheckUtil.checkChipImageVersion(Device.Chip327, "2.2.1.0.0.3")).Message);
            Assert.StartsWith("Unknown Image Version", Assert.Throws<Exception>(() => VersionCheckUtil.checkChipImageVersion(Device.Chip279, "9.9.9")).Message);

            // A match depends on the chip and the first two version fields: 281 fails with 3.2 but
            // passes with 3.100, and 281 C takes no 2.x code.
            Assert.True(VersionCheckUtil.isChipIdMCUCodeMatch(Device.Chip279, "2.200.0.0.0.0"));
            Assert.False(VersionCheckUtil.isChipIdMCUCodeMatch(Device.Chip281, "3.2.0.0.0.0"));
            Assert.True(VersionCheckUtil.isChipIdMCUCodeMatch(Device.Chip281, "3.100.0.0.0.0"));
            Assert.False(VersionCheckUtil.isChipIdMCUCodeMatch(VersionCheckUtil.CHIP_ID_VERSION_281_C, "2.2.1.0.0.3"));

            // Project ids follow the version string: 2.100 is the 279c dongle, 4.7 is 327 and the
            // two-field 1.1 is 267c. Unknown chip ids throw.
            Assert.Equal(mmi_db.dao.C_PROJECT.project_id_279c_dongle, VersionCheckUtil.toProjectId("2.100.1.0.0.0"));
            Assert.Equal(mmi_db.dao.C_PROJECT.project_id_327, VersionCheckUtil.toProjectId("4.7.0.0.0.0"));
            Assert.Equal(mmi_db.dao.C_PROJECT.project_id_267c, VersionCheckUtil.toProjectId("1.1"));
            Assert.Equal(mmi_db.dao.C_PROJECT.project_id_279c, PartNameUtil.getProjectId(0x02791112));
            Assert.Throws<Exception>(() => PartNameUtil.getProjectId(0x12345678));
            Assert.Equal(anc_tuning_2020.manual.ICType.PRU281, VersionCheckUtil.getICType("3.101.0.0.0.0"));

            // 1.3 counts as the AWDC format and 1.2.20.2.24.1 does not. checkHWAIF throws for
            // versions that differ in the fourth field.
            Assert.True(VersionCheckUtil.isImageFormatAWDC("1.3.0.0.0.0"));
            Assert.False(VersionCheckUtil.isImageFormatAWDC("1.2.20.2.24.1"));
            Assert.Throws<Exception>(() => VersionCheckUtil.checkHWAIF("2.2.1.0.0.3", "2.2.1.1.0.3"));

            // The same default header data passes one chip version and fails another, with this
            // message.
            img_header_data_t data = img_header_data_t.toDefault();
            VersionCheckUtil.checkImageData(data, VersionCheckUtil.CHIP_ID_VERSION_C);
            Assert.Equal("image_header_format_not_match", Assert.Throws<Exception>(() => VersionCheckUtil.checkImageData(data, Device.Chip279)).Message);

            // Unlisted command codes map to "UNKNOW" instead of throwing.
            Assert.Equal("send_mmi_event", USER_Commands.getCmdName(0x08));
            Assert.Equal("UNKNOW", USER_Commands.getCmdName(0xEE));
        }
    }
}
