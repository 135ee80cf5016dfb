using System;
using System.Collections.Generic;
using System.Linq;
using TwsTester.enum_struct;
using TwsTester.ota_rd;

namespace TwsTester
{
    /// <summary>
    /// The device's flash file-system table: an 8-byte header, one (offset, size) pair of
    /// little-endian words per image index (32 for chip 327, 16 for the others), a CRC16 over all
    /// that precedes it, then FF FF. Index i holds the image whose ImageName value is i; a slot
    /// whose offset or size is 0xFFFFFFFF, or whose size is 0, is empty.
    /// </summary>
    public class FileSystemTable
    {
        /// <summary>
        /// Each value is the image's index in the table.
        /// </summary>
        public enum ImageName
        {
            MCU_CODE = 0,
            DSP_CODE = 1,
            CUST_DEFAULT = 2,
            DSP_PARAM = 3,
            AUDIO_DATA = 4,
            MP_DATA = 5,
            ANC_Parameter = 6,
            HA_Parameter = 7,
            AP_Parameter = 8,
            AP_Code = 9,
            DHA_CODE = 10,
        }

        public class FileElement
        {
            public ImageName name;
            public bool is_code;
            public uint offset;
            /// <summary>
            /// The most bytes the image may take.
            /// </summary>
            public uint size;
        }

        private readonly List<FileElement> _elements = new List<FileElement>();

        public FileSystemTable(byte[] data, byte projectId)
        {
            int count = projectId == mmi_db.dao.C_PROJECT.project_id_327 ? 32 : 16;
            int crcPos = 8 + count * 8;
            if (data == null || data.Length != crcPos + 4
                || BitConverter.ToUInt16(data, crcPos) != Crc16.ComputeCRC16(data.Take(crcPos).ToArray())
                || data[crcPos + 2] != 0xFF || data[crcPos + 3] != 0xFF)
            {
                throw new Exception(CommErrorMsg.msg_not_FileSystemTable);
            }
            for (int i = 0; i < count; i++)
            {
                uint offset = BitConverter.ToUInt32(data, 8 + i * 8);
                uint size = BitConverter.ToUInt32(data, 12 + i * 8);
                if (offset == 0xFFFFFFFF || size == 0xFFFFFFFF || size == 0)
                {
                    continue;
                }
                ImageName name = FileSystemIndex.getImageName((byte)i);
                _elements.Add(new FileElement { name = name, is_code = isCode(name), offset = offset, size = size });
            }
        }

        /// <summary>
        /// Null when the table has no slot for the image.
        /// </summary>
        public FileElement getFileElement(ImageName name)
        {
            return _elements.FirstOrDefault(e => e.name == name);
        }

        public static bool isCode(ImageName name)
        {
            return name == ImageName.MCU_CODE || name == ImageName.DSP_CODE || name == ImageName.DHA_CODE || name == ImageName.AP_Code;
        }
    }
}
