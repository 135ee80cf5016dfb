using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TwsTester.enum_struct
{
    /// <summary>
    /// Rewrites the CRCs of an image in place. A code header's crc16 covers the header from its
    /// uuid through the optional data; its image_encrypt_crc16 covers the image data. A data
    /// header's crc16 covers the header from byte 8 on and the image data.
    /// </summary>
    public class ImageStruct
    {
        /// <summary>
        /// With isComputeImageCrc the image-data CRC is computed too; toFormatV5 sets the header
        /// version to the CRC32 format first.
        /// </summary>
        public static List<byte> computeCRC_IMG_CODE(List<byte> image, bool isComputeImageCrc, bool toFormatV5)
        {
            fs_code_image_header_t header;
            using (MemoryStream ms = new MemoryStream(image.ToArray()))
            {
                header = fs_code_image_header_t.read(new BinaryReader(ms));
            }
            int bodyStart = (int)(header._size + header._image_offset);
            if (toFormatV5)
            {
                header._version = VersionCheckUtil.FORMAT_VERSION_CRC32;
            }
            if (isComputeImageCrc)
            {
                header._image_encrypt_crc16 = Crc16.ComputeCRC16(image.Skip(bodyStart).Take((int)header._image_length).ToArray());
            }
            byte[] headerBytes = header.toBytes();
            header._crc16 = Crc16.ComputeCRC16(headerBytes.Skip(16).ToArray());
            headerBytes = header.toBytes();
            for (int i = 0; i < headerBytes.Length; i++)
            {
                image[i] = headerBytes[i];
            }
            return image;
        }

        public static void computeCRC_IMG_DATA(List<byte> image, bool isComputeCrc)
        {
            if (!isComputeCrc)
            {
                return;
            }
            img_header_data_t header = img_header_data_t.read(image.ToArray());
            byte[] crc = BitConverter.GetBytes(Crc16.ComputeCRC16(image.Skip(8).Take(header.getLengthCRC()).ToArray()));
            image[6] = crc[0];
            image[7] = crc[1];
        }

        /// <summary>
        /// The image as its header gives it: header and image data, without what follows.
        /// </summary>
        public static List<byte> getImage(List<byte> image)
        {
            img_header_data_t header = img_header_data_t.read(image.ToArray());
            return image.Take((int)header.total_length).ToList();
        }
    }
}
