/*
 * Reads and rewrites fields in the customer settings area of a firmware image. That area follows
 * the image header as a run of records, each a one-byte type, a two-byte length and a value.
 * getDataByID, getDeviceName and getDeviceNameStart each walk those records from just past the
 * header, and stop at a 0xff type or the end of the stream. getDeviceLR builds on getDataByID.
 * setDeviceName uses getDeviceNameStart to patch the name in place, then recomputes the CRC and
 * pads the image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TwsTester.enum_struct
{


    public class Cust_Image
    {
        /// <summary>
        /// Record type ids used in the settings area: 21 holds the device name on CRC32-format code
        /// images, 12 holds it on other images, and 15 holds the left/right flag byte.
        /// </summary>
        public const byte CUST_IDS_TWS_SETTING = 15;
        public const byte CUST_IDS_BT_MAIN_SETTING = 12;
        public const byte CUST_IDS_NAME_SETTING_279 = 21;

        /// <summary>
        /// Values that getDeviceLR returns.
        /// </summary>
        public const string DeviceLeft = "Left";
        public const string DeviceRight = "Right";
        public const string DeviceStereo = "Stereo";


        /// <summary>
        /// The name is written into buf itself, so the caller's array changes even though a new
        /// padded, CRC-corrected array is returned.
        /// </summary>
        public static byte[] setDeviceName(byte[] buf, string device_name)
        {
            // Fixed 48-byte slot; bytes past the encoded name stay zero, so a shorter name fully
            // overwrites a longer old one. The limit counts UTF-8 bytes: 16 three-byte characters
            // (48 bytes) fit, but 17 do not.
            byte[] device_name_buf = new byte[48];

            byte[] byteArray = Encoding.UTF8.GetBytes(device_name);

            if (byteArray.Length == 0)
            {
                throw new Exception("Device Name can not be empty.");
            }
            if (byteArray.Length > 48)
            {
                throw new Exception("Device Name can not exceed 48 bytes.");
            }

            for (int i = 0; i < byteArray.Length; i++)
            {
                device_name_buf[i] = byteArray[i];
            }
            int dn_start = getDeviceNameStart(buf);
            for (int i = 0; i < device_name_buf.Length; i++)
            {
                buf[dn_start + i] = device_name_buf[i];
            }
            // The first four bytes are the image signature, read after the patch to choose which
            // CRC routine rebuilds the image.
            UInt32 signature = BitConverter.ToUInt32(buf, 0);

            List<byte> list = new List<byte>();
            list.AddRange(buf);

            if (ImageSignature.isCodeImage(signature))
            {
                list = ImageStruct.computeCRC_IMG_CODE(list, true, false);
            }
            else
            {
                // Data images use the data CRC routine, and ImageStruct.getImage then supplies the
                // list that is aligned and returned.
                ImageStruct.computeCRC_IMG_DATA(list, true);
                list = ImageStruct.getImage(list);
            }
            Utils.fourBytesAlignment(list);
            return list.ToArray();
        }
        
        /// <summary>
        /// Returns the byte offset of the 48-byte name inside buf. The CRC32 layout applies only
        /// when the header has a code header and format_version equals FORMAT_VERSION_CRC32;
        /// otherwise the older layout is used.
        /// </summary>
        static public int getDeviceNameStart(byte[] buf)
        {
            using (BinaryReader br = new BinaryReader(new MemoryStream(buf)))
            {
                img_header_data_t img = img_header_data_t.read(br);
                bool over268b = false;
                if (img.code_header != null)
                {
                    over268b = (img.format_version == VersionCheckUtil.FORMAT_VERSION_CRC32);
                }

                do
                {
                    // Unlike the other two walkers, this one reads the length before checking for
                    // the 0xff end marker.
                    byte cust_type = br.ReadByte();
                    UInt16 cust_length = br.ReadUInt16();
                    if (cust_type == 0xff)//CUST_IDS_END
                    {
                        Console.WriteLine("read_end_abnormal");
                        break;
                    }
                    if (over268b)//CRC32, device_name
                    {
                        if (cust_type == CUST_IDS_NAME_SETTING_279)
                        {
                            // The stream now sits just past the type and length bytes, which is
                            // where the value, and so the name, begins.
                            return (int)br.BaseStream.Position;
                        }
                    }
                    else
                    {
                        if (cust_type == CUST_IDS_BT_MAIN_SETTING)//old
                        {
                            // In the old layout the value starts with a 4-byte signature and the
                            // name follows it. Example: type byte at 100, length at 101–102, value
                            // at 103, name at 107.
                            return (int)br.BaseStream.Position + 4;
                        }
                    }
                    // Skips the value to reach the next record. Hitting the end marker or the end
                    // of the stream falls through to the throw below.
                    br.ReadBytes((int)cust_length);
                } while (br.BaseStream.Position != br.BaseStream.Length);
                Console.WriteLine("read_end_normal1");
            }
            throw new Exception("device_name_not_found");
        }



        /// <summary>
        /// Needs record 15 with at least one byte; getDataByID throws if the record is absent, and
        /// the length check catches an empty one. Bit 0 clear means stereo; with bit 0 set, bit 1
        /// picks Right when set and Left when clear. Examples: 0x03 gives Right, 0x01 gives Left,
        /// 0x02 gives Stereo.
        /// </summary>
        public static string getDeviceLR(byte[] buf)
        {

            byte[] cust_data = getDataByID(CUST_IDS_TWS_SETTING, buf);
            if (cust_data.Length < 1)
            {
                throw new Exception("cust_id_not_found=" + CUST_IDS_TWS_SETTING);
            }
            if ((cust_data[0] & 0x1) != 0x1)
            {
                return DeviceStereo;
            }
            else if ((cust_data[0] & 0x2) == 0x2)
            {
                return DeviceRight;
            }
            else
            {
                return DeviceLeft;
            }
        }
        /// <summary>
        /// Same walk and layout choice as getDeviceNameStart, but it returns the 48 name bytes
        /// decoded by Utils.getUTF8.
        /// </summary>
        public static string getDeviceName(byte[] buf)
        {
            using (BinaryReader br = new BinaryReader(new MemoryStream(buf)))
            {
                img_header_data_t img = img_header_data_t.read(br);
                bool over268b = false;
                if (img.code_header != null)
                {
                    over268b = (img.format_version == VersionCheckUtil.FORMAT_VERSION_CRC32);
                }

                do
                {
                    byte cust_type = br.ReadByte();
                    if (cust_type == 0xff)
                    {
                        Console.WriteLine("read_end_abnormal");
                        break;
                    }
                    UInt16 cust_length = br.ReadUInt16();
                    if (over268b)//CRC32, NEW device name
                    {
                        if (cust_type == CUST_IDS_NAME_SETTING_279)
                        {
                            return Utils.getUTF8(br.ReadBytes(48));
                        }
                    }
                    else
                    {
                        if (cust_type == CUST_IDS_BT_MAIN_SETTING)
                        {
                            br.ReadBytes(4);//Signature 
                            return Utils.getUTF8(br.ReadBytes(48));
                        }
                    }
                    br.ReadBytes((int)cust_length);
                } while (br.BaseStream.Position != br.BaseStream.Length);
                Console.WriteLine("read_end_normal1");
            }
            throw new Exception("device_name_not_found");
        }

        /// <summary>
        /// Returns the value of the first record whose type matches cust_idx. The header is read
        /// only to move past it. A length that runs past the end yields a shorter array, since
        /// BinaryReader.ReadBytes returns only what remains.
        /// </summary>
        public static byte[] getDataByID(byte cust_idx, byte[] listBuf)
        {
            using (BinaryReader br = new BinaryReader(new MemoryStream(listBuf)))
            {
                img_header_data_t read_image_header_data = img_header_data_t.read(br);

                do
                {
                    byte cust_type = br.ReadByte();
                    if (cust_type == 0xff)
                    {
                        Console.WriteLine("read_end_abnormal");
                        break;
                    }
                    UInt16 cust_length = br.ReadUInt16();
                    if (cust_type == cust_idx)
                    {
                        return br.ReadBytes((int)cust_length);
                    }
                    br.ReadBytes((int)cust_length);
                } while (br.BaseStream.Position != br.BaseStream.Length);
                Console.WriteLine("read_end_normal1");
            }
            throw new Exception("data_not_found, cust_id=" + cust_idx);
        }
    }
}
