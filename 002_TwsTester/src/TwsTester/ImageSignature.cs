using System;
using System.Collections.Generic;
using System.Text;

namespace TwsTester
{
    /// <summary>
    /// Signatures of image files. A file starts with a 4-byte file signature: "INFI"
    /// (0x49464E49) for a code header, "MATA" (0x4154414D) for a data header. Its header then
    /// carries a 2-byte image signature, two ASCII letters, that names the image; the device takes
    /// the same two bytes to select an image (OTA command 0x34).
    /// </summary>
    public static class ImageSignature
    {
        public static readonly byte[] IMAGE_AWDC = BitConverter.GetBytes(0x49464E49u);
        public static readonly byte[] IMAGE_DATA = BitConverter.GetBytes(0x4154414Du);

        private static readonly Dictionary<FileSystemTable.ImageName, byte[]> _byName = new Dictionary<FileSystemTable.ImageName, byte[]>
        {
            { FileSystemTable.ImageName.MCU_CODE, Encoding.ASCII.GetBytes("MC") },
            { FileSystemTable.ImageName.DSP_CODE, Encoding.ASCII.GetBytes("DC") },
            { FileSystemTable.ImageName.CUST_DEFAULT, Encoding.ASCII.GetBytes("CD") },
            { FileSystemTable.ImageName.DSP_PARAM, Encoding.ASCII.GetBytes("DP") },
            { FileSystemTable.ImageName.AUDIO_DATA, Encoding.ASCII.GetBytes("AD") },
            { FileSystemTable.ImageName.MP_DATA, Encoding.ASCII.GetBytes("MP") },
            { FileSystemTable.ImageName.ANC_Parameter, Encoding.ASCII.GetBytes("AN") },
            { FileSystemTable.ImageName.HA_Parameter, Encoding.ASCII.GetBytes("HA") },
            { FileSystemTable.ImageName.AP_Parameter, Encoding.ASCII.GetBytes("AP") },
            { FileSystemTable.ImageName.AP_Code, Encoding.ASCII.GetBytes("AC") },
            { FileSystemTable.ImageName.DHA_CODE, Encoding.ASCII.GetBytes("DH") },
        };

        public static readonly byte[] MCU_Code = _byName[FileSystemTable.ImageName.MCU_CODE];
        public static readonly byte[] AP_Code = _byName[FileSystemTable.ImageName.AP_Code];
        public static readonly byte[] AP_Parameter = _byName[FileSystemTable.ImageName.AP_Parameter];
        public static readonly byte[] Audio_Data = _byName[FileSystemTable.ImageName.AUDIO_DATA];
        public static readonly byte[] DSP_Parameter = _byName[FileSystemTable.ImageName.DSP_PARAM];

        public static bool isCodeImage(uint fileSignature)
        {
            return fileSignature == BitConverter.ToUInt32(IMAGE_AWDC, 0);
        }

        public static bool isDataImage(uint fileSignature)
        {
            return fileSignature == BitConverter.ToUInt32(IMAGE_DATA, 0);
        }

        public static byte[] getImageSignature(FileSystemTable.ImageName name)
        {
            return _byName[name];
        }

        public static byte[] getImageSignature(FileSystemTable.FileElement element)
        {
            return getImageSignature(element.name);
        }
    }
}
