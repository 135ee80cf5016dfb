/*
 * Builds a complete image from a header and a body. It pads the body for newer formats, writes the
 * body length into the header, joins header and body, recomputes the matching CRC and pads the
 * result to four bytes. Code-header images for projects 279, 281 and 327 whose code-header version
 * is not CRC32 also go through ImageLenFourByteAlignment.toV4FormatV5.
 */
using System;
using System.Collections.Generic;


namespace TwsTester.enum_struct
{
    public class PackImageData
    {
        /// <summary>
        /// listBody is padded in place, so the caller's list may grow, and the header's
        /// image_length is overwritten.
        /// </summary>
        public static List<byte> packHeaderBody(img_header_data_t img_header, List<byte> listBody)
        {
            if (img_header == null)
            {
                throw new Exception("No data");
            }


            //align    
            if (img_header.code_header != null)
            {
                if (img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_279 ||
                    img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_281 ||
                    img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_327 ||
                    img_header.format_version == VersionCheckUtil.FORMAT_VERSION_CRC32)
                {
                    // DSP parameter images pad with 0x00 and all others with 0xff; the comparison
                    // uses the first two bytes of DSP_Parameter read as a UInt16.
                    if (img_header.code_header._image_signature == BitConverter.ToUInt16(ImageSignature.DSP_Parameter, 0))
                    {
                        Utils.fourBytesAlignment(listBody, 4, 0x0);
                    }
                    else
                    {
                        Utils.fourBytesAlignment(listBody, 4, 0xff);
                    }
                }
            }

            // The length is set after padding, so it includes the pad bytes. Example: a 10-byte
            // body on a 279 image is padded to 12, and image_length becomes 12.
            img_header.image_length = (UInt32)listBody.Count;
            List<byte> listImage = new List<byte>();
            listImage.AddRange(img_header.toBytes());
            listImage.AddRange(listBody);
            // A data-header image takes the data CRC; its body was not padded above, since that
            // padding needs a code header.
            if (img_header.code_header == null)
            {
                ImageStruct.computeCRC_IMG_DATA(listImage, true);
            }
            else
            {
                ImageStruct.computeCRC_IMG_CODE(listImage, true, false);
                if (img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_279)
                {
                    // This tests code_header._version, while the padding step above tests
                    // img_header.format_version.
                    if (img_header.code_header._version != VersionCheckUtil.FORMAT_VERSION_CRC32)
                    {
                        //v4
                        byte[] newbin = ImageLenFourByteAlignment.toV4FormatV5(listImage.ToArray());
                        listImage.Clear();
                        listImage.AddRange(newbin);
                    }
                }

                if (img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_281)
                {
                    if (img_header.code_header._version != VersionCheckUtil.FORMAT_VERSION_CRC32)
                    {
                        //v4
                        byte[] newbin = ImageLenFourByteAlignment.toV4FormatV5(listImage.ToArray());
                        listImage.Clear();
                        listImage.AddRange(newbin);
                    }
                }

                if (img_header.code_header._image_version_PRJ == VersionCheckUtil.image_version_prj_327)
                {
                    if (img_header.code_header._version != VersionCheckUtil.FORMAT_VERSION_CRC32)
                    {
                        //v4
                        byte[] newbin = ImageLenFourByteAlignment.toV4FormatV5(listImage.ToArray());
                        listImage.Clear();
                        listImage.AddRange(newbin);
                    }
                }
            }
            // Pads the whole joined image, not just the body.
            Utils.fourBytesAlignment(listImage);
            return listImage;
        }

    }
}
