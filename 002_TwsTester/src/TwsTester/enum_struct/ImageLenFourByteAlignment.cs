/*
 * Rewrites a single firmware image so it carries a code-style header and a body length that is a
 * multiple of the alignment, recomputing the CRC after each change. Each method first parses the
 * bytes with ReadImageFile and rejects anything that is not exactly one image.
 * changeToCodeHeaderImage wraps a data-header image in a default code header. fourBytesAlignment
 * pads the body of a code-header image. toV4FormatV5 runs fourBytesAlignment, recomputes the code
 * CRC with its last flag set, and then pads the whole image.
 */
using System;
using System.Collections.Generic;
using System.IO;

using TwsTester.ota_rd;
using static TwsTester.ota_rd.ReadImageFile;

namespace TwsTester.enum_struct
{
    public class ImageLenFourByteAlignment
    {
        public static List<byte> changeToCodeHeaderImage(List<byte> list)
        {
            ReadImageFile readImageFile = new ReadImageFile(list.ToArray(), false);
            if (readImageFile._listImageInfo.Count != 1)
            {
                throw new Exception("not_single_image");
            }
            if (readImageFile._listImageInfo[0]._code_image_header != null)
            {
                // An image that already has a code header is returned as is, as the same list
                // object.
                return list;
            }

            img_header_data_t imgH = null;
            byte[] data = null;
            using (MemoryStream ms = new MemoryStream(list.ToArray()))
            {
                BinaryReader br = new BinaryReader(ms);
                imgH = img_header_data_t.read(br);
                // The body is the image_length bytes right after the data header; anything after
                // them is not carried into the result.
                data = br.ReadBytes((int)imgH.image_length);
            }

            // The new header starts from defaults labelled "IMGDATA" and takes the old signature
            // and the body length.
            fs_code_image_header_t code = fs_code_image_header_t.toDefault("IMGDATA");
            code._image_signature = imgH.image_signature;
            code._image_length = (uint)data.Length;

            OptionalInformation op = new OptionalInformation();
            // Optional information gets one record with id 7 holding four zero bytes (an Int32 0),
            // serialized relative to the header's image offset.
            op.addData(7, BitConverter.GetBytes(0));
            code._optional_data = op.toBytes((int)code._image_offset, false);



            List<byte> listRes = new List<byte>();
            listRes.AddRange(code.toBytes());
            listRes.AddRange(data);
            ImageStruct.computeCRC_IMG_CODE(listRes, true, false);
            Utils.fourBytesAlignment(listRes);
            return listRes;
        }

        public static byte[] toV4FormatV5(byte[] data)
        {
            List<byte> list = new List<byte>();
            list.AddRange(data);
            list = ImageStruct.computeCRC_IMG_CODE(fourBytesAlignment(list), true, true);
            Utils.fourBytesAlignment(list);
            return list.ToArray();
        }

        /// <summary>
        /// Returns the input list unchanged when the body length is already a multiple of
        /// alignment. Otherwise it returns a new list: a code header with the updated length, the
        /// padded body, and a recomputed code CRC. Example: a length of 1001 with alignment 4
        /// becomes 1004.
        /// </summary>
        public static List<byte> fourBytesAlignment(List<byte> list, int alignment = 4)
        {
            ReadImageFile readImageFile = new ReadImageFile(list.ToArray(), false);
            if (readImageFile._listImageInfo.Count != 1)
            {
                throw new Exception("not_single_image");
            }
            ImageInfo info = readImageFile._listImageInfo[0];
            if (info._code_image_header == null)
            {
                throw new Exception("not_code_image_header");
            }
            if (info._code_image_header._image_length % alignment == 0)
            {
                return list;
            }

            fs_code_image_header_t c;
            byte[] data;
            using (MemoryStream ms = new MemoryStream(info.data))
            {
                BinaryReader br = new BinaryReader(ms);
                // The header is parsed from the image's own bytes in info.data, and the body
                // follows it.
                c = fs_code_image_header_t.read(br, true);
                data = br.ReadBytes((int)c._image_length);
                Console.WriteLine("br.BaseStream.Position=" + br.BaseStream.Position + "," + br.BaseStream.Length);

                List<byte> nlist = new List<byte>();
                nlist.AddRange(data);
                Utils.fourBytesAlignment(nlist, alignment);
                data = nlist.ToArray();
            }

            int l = data.Length;
            // Padding added nothing, so the original list is kept.
            if (l == c._image_length)
            {
                return list;
            }
            Console.WriteLine("ImageLenFourByteAlignment=" + c._image_length + "->" + l);
            c._image_length = (uint)l;

            List<byte> list1 = new List<byte>();
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter bw = new BinaryWriter(ms);

                bw.Write(c.toBytes());
                bw.Write(data);

                list1.AddRange(ms.ToArray());
            }
            list1 = ImageStruct.computeCRC_IMG_CODE(list1, true, false);
            return list1;
        }
    }
}
