using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwsTester.enum_struct;

namespace TwsTester.ota_rd
{
    /// <summary>
    /// A firmware file: a full image is a 32-byte FullImageHeader followed by the images; any other
    /// file is the images alone. Each image starts with a code header (fs_code_image_header_t,
    /// 48 bytes, optional data, image data) or a data header (img_header_data_t, 16 bytes, image
    /// data); the next image begins at the following 4-byte boundary. The image signature in each
    /// header names the image.
    /// </summary>
    public class ReadImageFile
    {
        public class ImageInfo
        {
            /// <summary>
            /// The whole image, header included, as it is written to flash.
            /// </summary>
            public byte[] data;
            public FileSystemTable.ImageName name;
            public uint customer_version;
            public string image_version;
            /// <summary>
            /// Null for an image with a data header.
            /// </summary>
            public fs_code_image_header_t _code_image_header;
        }

        public List<ImageInfo> _listImageInfo = new List<ImageInfo>();
        public string filename;
        private readonly FullImageHeader _fullImageHeader;

        /// <summary>
        /// With isFile, buf may start with a full-image header; without, it holds images only.
        /// </summary>
        public ReadImageFile(byte[] buf, bool isFile)
        {
            int pos = 0;
            if (isFile && buf.Length >= 32 && !isImageStart(buf, 0))
            {
                _fullImageHeader = new FullImageHeader(buf.Take(32).ToArray());
                pos = 32;
            }
            while (pos < buf.Length)
            {
                img_header_data_t header;
                using (MemoryStream ms = new MemoryStream(buf, pos, buf.Length - pos))
                {
                    header = img_header_data_t.read(new BinaryReader(ms));
                }
                int length = (int)Math.Min((header.total_length + 3) / 4 * 4, (uint)(buf.Length - pos));
                ushort signature = header.image_signature;
                _listImageInfo.Add(new ImageInfo
                {
                    data = buf.Skip(pos).Take(length).ToArray(),
                    name = Enum.GetValues(typeof(FileSystemTable.ImageName)).Cast<FileSystemTable.ImageName>()
                        .First(n => BitConverter.ToUInt16(ImageSignature.getImageSignature(n), 0) == signature),
                    customer_version = header.code_header == null ? 0 : header.code_header.customer_version,
                    image_version = header.ToVersionString(),
                    _code_image_header = header.code_header,
                });
                pos += length;
            }
        }

        private static bool isImageStart(byte[] buf, int pos)
        {
            uint signature = BitConverter.ToUInt32(buf, pos);
            return ImageSignature.isCodeImage(signature) || ImageSignature.isDataImage(signature);
        }

        public bool isFullImage()
        {
            return _fullImageHeader != null;
        }

        /// <summary>
        /// Null when the file lacks the image.
        /// </summary>
        public ImageInfo getImageInfo(FileSystemTable.ImageName name)
        {
            return _listImageInfo.FirstOrDefault(ii => ii.name == name);
        }

        public void remove(FileSystemTable.ImageName name)
        {
            _listImageInfo.RemoveAll(ii => ii.name == name);
        }

        /// <summary>
        /// "Left", "Right" or "Stereo", from the TWS setting of the CUST_DEFAULT image.
        /// </summary>
        public string getDeviceLR()
        {
            ImageInfo cust = getImageInfo(FileSystemTable.ImageName.CUST_DEFAULT);
            if (cust == null)
            {
                throw new Exception("no " + FileSystemTable.ImageName.CUST_DEFAULT + " image");
            }
            return Cust_Image.getDeviceLR(cust.data);
        }

        public bool isLeft()
        {
            return getDeviceLR() == Cust_Image.DeviceLeft;
        }

        /// <summary>
        /// The images to write: all of them, but MP_DATA (the device's own production data) only
        /// with isWithMPData.
        /// </summary>
        public List<ImageInfo> getImageList(bool isWithMPData)
        {
            return _listImageInfo.Where(ii => isWithMPData || ii.name != FileSystemTable.ImageName.MP_DATA).ToList();
        }

        /// <summary>
        /// The bytes that writing getImageList(isWithMPData) sends.
        /// </summary>
        public int getFullImageLength(bool isWithMPData)
        {
            return getImageList(isWithMPData).Sum(ii => ii.data.Length);
        }

        /// <summary>
        /// The images of those names; with no name given, getImageList(false).
        /// </summary>
        public List<ImageInfo> getImageListByteName(params VELROVIO.AW_ImageName[] names)
        {
            if (names == null || names.Length == 0)
            {
                return getImageList(false);
            }
            return _listImageInfo.Where(ii => names.Any(n => n.ToString() == ii.name.ToString())).ToList();
        }
    }
}
