using System;
using System.Collections.Generic;
using System.Linq;
using TwsTester.enum_struct;

namespace TwsTester.Tests
{
    /// <summary>
    /// Image files made with the library's own headers and packer.
    /// </summary>
    public static class Images
    {
        /// <summary>
        /// A code image: default code header, the given signature and version, customer version
        /// as optional item 7, then body bytes.
        /// </summary>
        public static List<byte> Code(FileSystemTable.ImageName name, byte[] version, uint customerVersion, int bodyLength)
        {
            fs_code_image_header_t code = fs_code_image_header_t.toDefault(name.ToString());
            code._image_signature = BitConverter.ToUInt16(ImageSignature.getImageSignature(name), 0);
            code.changeImageVersion(version);
            OptionalInformation op = new OptionalInformation();
            op.addData(7, BitConverter.GetBytes(customerVersion));
            code._optional_data = op.toBytes((int)code._image_offset, false);
            return PackImageData.packHeaderBody(new img_header_data_t { code_header = code }, Enumerable.Range(0, bodyLength).Select(i => (byte)(i * 7)).ToList());
        }

        /// <summary>
        /// A data image with the given body.
        /// </summary>
        public static List<byte> Data(FileSystemTable.ImageName name, IEnumerable<byte> body)
        {
            img_header_data_t header = img_header_data_t.toDefault();
            header.image_signature = BitConverter.ToUInt16(ImageSignature.getImageSignature(name), 0);
            return PackImageData.packHeaderBody(header, body.ToList());
        }

        /// <summary>
        /// CUST_DEFAULT with the TWS setting (block 15) of one side and a device name (block 12).
        /// </summary>
        public static List<byte> CustDefault(bool right, string deviceName = "Earbud")
        {
            List<byte> body = new List<byte> { Cust_Image.CUST_IDS_TWS_SETTING, 1, 0, (byte)(right ? 0x03 : 0x01) };
            body.AddRange(new byte[] { Cust_Image.CUST_IDS_BT_MAIN_SETTING, 52, 0, 0, 0, 0, 0 });
            body.AddRange(System.Text.Encoding.UTF8.GetBytes(deviceName).Concat(new byte[48]).Take(48));
            body.Add(0xFF);
            return Data(FileSystemTable.ImageName.CUST_DEFAULT, body);
        }

        /// <summary>
        /// A full image for one side: FullImageHeader, CUST_DEFAULT and MCU_CODE.
        /// </summary>
        public static byte[] Full(bool right, byte[] mcuVersion, uint customerVersion, int mcuLength = 1500)
        {
            FullImageHeader header = new FullImageHeader();
            header._project_id = mmi_db.dao.C_PROJECT.project_id_279c;
            header.computeCRC();
            List<byte> file = new List<byte>(header.toImageData());
            file.AddRange(CustDefault(right));
            file.AddRange(Code(FileSystemTable.ImageName.MCU_CODE, mcuVersion, customerVersion, mcuLength));
            return file.ToArray();
        }
    }
}
