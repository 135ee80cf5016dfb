/*
 * Holds a fixed 32-byte image header and converts it to and from bytes, with a CRC16 over the
 * header. Layout: bytes 0–2 are pa, eco and the password length; 3–7 are reserved; 8 is the
 * project id; 9–11 are reserved; 12–13 hold the header CRC; 14–15 hold the image CRC; 16–31 hold
 * the password. loadImage parses this layout and toImageData rebuilds it. copy, computeCRC and
 * checkCRC all serialize through toImageData, so the CRC covers the current field values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TwsTester.enum_struct
{


    public class FullImageHeader
    {
        public byte _pa;
        public byte _eco;
        public byte _password_len;
        public byte[] _reserved1 = new byte[5];
        public byte _project_id;
        public byte[] _reserved2 = new byte[3];

        public ushort _crc16_header;
        public ushort _crc16_image;
        public byte[] _password = new byte[16];

        /// <summary>
        /// Default state: bytes 0–7 are zero and 8–31 are 0xff. That gives a project id of 255 (so
        /// hasProjectId is false), both CRC fields 0xffff, and an all-0xff password.
        /// </summary>
        public FullImageHeader()
        {
            byte[] data = new byte[32];
            //0xff for CRC16 compute and _project_id
            for (int i = 8; i < data.Length; i++)
            {
                data[i] = 0xff;
            }
            loadImage(data);
        }
        /// <summary>
        /// Parsing checks the CRC, but a mismatch is only logged, not thrown.
        /// </summary>
        public FullImageHeader(byte[] buf)
        {
            loadImage(buf);
            checkCRC();
        }


        public FullImageHeader copy()
        {
            FullImageHeader newObj = new FullImageHeader();
            newObj.loadImage(toImageData());
            return newObj;
        }
        public void computeCRC()
        {
            // The CRC is computed over all 32 bytes with its own field set to 0xffff as a
            // placeholder. checkCRC repeats that placeholder step on a copy, so this object's
            // stored value is left untouched.
            _crc16_header = (ushort)0xffff;
            _crc16_header = Crc16.ComputeCRC16(toImageData());
        }
        public void checkCRC()
        {
            if (!hasProjectId())
            {
                return;
            }
            // Below project_id_327, a header CRC of 0 or 0xffff counts as not set and is skipped.
            // From project_id_327 up, it is always checked.
            if (_project_id < mmi_db.dao.C_PROJECT.project_id_327)
            {
                if (_crc16_header == 0 || _crc16_header == 0xffff)
                {
                    return;
                }
            }
            FullImageHeader headerCopy = copy();
            headerCopy._crc16_header = 0xffff;
            if (_crc16_header != Crc16.ComputeCRC16(headerCopy.toImageData()))
            {
                LogBinMsg.getLog().log("full_image_header_error");
            }
        }

        private void loadImage(byte[] buf)
        {
            // Only exactly 32 bytes are accepted; null or any other length throws.
            if (buf == null || buf.Length != 32)
            {
                throw new Exception("data error");
            }
            using (BinaryReader br = new BinaryReader(new MemoryStream(buf)))
            {
                _pa = br.ReadByte();
                _eco = br.ReadByte();
                _password_len = br.ReadByte();
                _reserved1 = br.ReadBytes(5);
                _project_id = br.ReadByte();
                _reserved2 = br.ReadBytes(3);
                _crc16_header = br.ReadUInt16();
                _crc16_image = br.ReadUInt16();
                _password = br.ReadBytes(16);
            }
        }
        /// <summary>
        /// 255 marks "no project id", which is what the default constructor leaves.
        /// </summary>
        public bool hasProjectId()
        {
            return _project_id >= mmi_db.dao.C_PROJECT.project_id_267c && _project_id < 255;
        }
        public byte[] toImageData()
        {
            if (_reserved1 == null || _reserved1.Length != 5)
            {
                throw new Exception("data error");
            }
            if (_reserved2 == null || _reserved2.Length != 3)
            {
                throw new Exception("data error");
            }
            if (_password == null || _password.Length != 16)
            {
                throw new Exception("data error");
            }
            List<byte> list = new List<byte>() { _pa, _eco, _password_len };
            list.AddRange(_reserved1);
            list.Add(_project_id);
            list.AddRange(_reserved2);
            // BitConverter writes in host byte order, while loadImage reads little-endian through
            // BinaryReader; the two agree on little-endian hosts.
            list.AddRange(BitConverter.GetBytes(_crc16_header));
            list.AddRange(BitConverter.GetBytes(_crc16_image));
            list.AddRange(_password);
            return list.ToArray();
        }
    }
}
