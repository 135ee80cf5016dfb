/*
 * Represents either a 16-byte data image header or, when code_header is set, a code image header
 * wrapped behind the same members. read peeks at the signature to choose the format, and either
 * fills the local fields or delegates to fs_code_image_header_t.read. After that, the length,
 * version, signature and CRC members return the code header's values whenever one is attached.
 * checkImageHeader and isImageDataOK test a header against the expected image type, and toBytes
 * and write turn it back into bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TwsTester
{

	//typedef struct{
	//    uint32_t            signature;                          /**<  Ϊ0x4154414D ,文件有效标志 M A T A */
	//    uint16_t            format_version;                     /**<  文件头版本号: 用于区分文件头类型 */
	//    uint16_t            crc16;                              /**<  文件头 + 文件头(uuid 字段和optional_data)和文件数据的CRC16 */
	//    uint16_t            image_signature;                    /**<  文件有效性标志位0x4D47: 表示这是一个媒体数据镜像 0x5644:表示是一个应用数据镜像文件*/
	//    uint8_t             image_version[2];                   /**<  镜像文件版本号，在文件完整性及校验的情况下，RTK芯片只会按照由低到高依次读取该镜像，直到不满足镜像加载条件或者读取到最后的位置*/
	//    uint32_t            image_length;                       /**<  文件内容长度 */
	//} img_header_data_t;

	public class img_header_data_t
	{
		/// <summary>
		/// Two version bytes, which ToString shows as PRJ and VERSION.
		/// </summary>
		public byte[] _image_version = new byte[2];

		public UInt32 _signature;
		private UInt16 _format_version;
		public UInt16 _crc16;
		private UInt16 _image_signature;
		private UInt32 _image_length;

		/// <summary>
		/// When non-null, most properties and methods forward to this header and ignore the local
		/// fields.
		/// </summary>
		private fs_code_image_header_t _code_header;

		public static img_header_data_t toDefault()
		{
			var rtn = new img_header_data_t();
			rtn._signature = BitConverter.ToUInt32(ImageSignature.IMAGE_DATA, 0);
			rtn._format_version = 0x1;
			rtn._image_version[0] = 1;
			rtn._image_version[1] = 1;
			return rtn;
		}

		public fs_code_image_header_t code_header
		{
			get
			{
				return this._code_header;
			}
			set
			{
				this._code_header = value;
			}
		}

		public String getVersionOptionalData()
		{
			if (_code_header != null)
			{
				return _code_header.getVersionOptionalData();
			}
			StringBuilder sbuf = new StringBuilder();
			sbuf.Append(this.ToVersionString());
			sbuf.Append(Environment.NewLine);
			sbuf.Append(this.toCrcStr());
			return sbuf.ToString();
		}

		public String toCrcStr()
		{
			if (_code_header != null)
			{
				return _code_header.toCrcStr();
			}
			return "0x" + this._crc16.ToString("X").PadLeft(2, '0');
		}



		/// <summary>
		/// The setter only stores the local field, so while a code header is attached the getter
		/// keeps returning the header's signature.
		/// </summary>
		public UInt16 image_signature
		{
			get
			{
				if (this._code_header == null)
				{
					return this._image_signature;
				}
				return this._code_header._image_signature;
			}
			set
			{
				_image_signature = value;
			}
		}
		public UInt16 format_version
		{
			set
			{
				this._format_version = value;
			}
			get
			{
				return code_header == null ? _format_version : code_header._version;
			}
		}

		/// <summary>
		/// Without a code header, the length is the data plus the fixed 16-byte header, so 1000
		/// gives 1016.
		/// </summary>
		public UInt32 total_length
		{
			get
			{
				if (code_header == null)
				{
					return this.image_length + 16;
				}
				else
				{
					return code_header.total_length;
				}
			}
		}
		/// <summary>
		/// Reads and writes go to the code header's _image_length when one is attached, and to the
		/// local field otherwise.
		/// </summary>
		public UInt32 image_length
		{
			set
			{
				if (code_header == null)
				{
					this._image_length = value;
				}
				else
				{
					this._code_header._image_length = value;
				}

			}
			get
			{
				if (code_header == null)
				{
					return this._image_length;
				}
				else
				{
					return this._code_header._image_length;
				}

			}
		}

		public static img_header_data_t read(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			{
				return img_header_data_t.read(new BinaryReader(ms));
			}
		}
		/// <summary>
		/// Reads the signature and then sets Position to 0, so the header must start at the very
		/// beginning of the stream; the code header parser then rereads from there. A signature
		/// that is neither code nor data throws with its value in hex.
		/// </summary>
		public static img_header_data_t read(BinaryReader br)
		{
			img_header_data_t rtn = new img_header_data_t();
			var code = br.ReadUInt32();
			br.BaseStream.Position = 0;
			if (ImageSignature.isCodeImage(code))
			{
				rtn.code_header = fs_code_image_header_t.read(br);
				return rtn;
			}

			if (!ImageSignature.isDataImage(code))
			{
				throw new Exception("unknow signature=" + code.ToString("X"));
			}

			rtn._signature = br.ReadUInt32();

			rtn._format_version = br.ReadUInt16();
			rtn._crc16 = br.ReadUInt16();
			rtn._image_signature = br.ReadUInt16();
			rtn._image_version[0] = br.ReadByte();
			rtn._image_version[1] = br.ReadByte();
			rtn._image_length = br.ReadUInt32();

			return rtn;
		}

		/// <summary>
		/// The data layout is 4+2+2+2+2+4 bytes, the same 16 that total_length adds.
		/// </summary>
		public int HeaderLength
		{
			get
			{
				return 4 * 4;
			}
		}
		/// <summary>
		/// Image length plus 16 minus 8, so 1000 gives 1008: the header without its first 8 bytes
		/// (signature, format_version, crc16) plus the data. Uses the local length even when a code
		/// header is attached.
		/// </summary>
		public int getLengthCRC()
		{
			return (int)this._image_length + this.HeaderLength - 8;
		}
		/// <summary>
		/// Throws if the signature (taken from the code header when one is set) does not match
		/// imgName, or if the length is all ones (0xFFFFFFFF).
		/// </summary>
		public void checkImageHeader(FileSystemTable.ImageName imgName)
		{
			var bsgn = BitConverter.GetBytes(code_header == null ? this._image_signature : code_header._image_signature);
			var c1 = ImageSignature.getImageSignature(imgName);
			if (!Utils.isSame(bsgn, c1))
			{
				throw new Exception("not " + imgName.ToString() + " image");
			}
			if (image_length == 0xFFFFFFFF)
			{
				throw new Exception("not_image");
			}


		}

		/// <summary>
		/// Always writes the 16-byte data layout from the local fields, even when a code header is
		/// attached; toBytes is the variant that delegates.
		/// </summary>
		public void write(BinaryWriter bw)
		{
			bw.Write(BitConverter.GetBytes(this._signature));
			bw.Write(BitConverter.GetBytes(this._format_version));
			bw.Write(BitConverter.GetBytes(this._crc16));
			bw.Write(BitConverter.GetBytes(this._image_signature));
			bw.Write(this._image_version);
			bw.Write(BitConverter.GetBytes(this._image_length));

		}


		public byte[] toBytes()
		{
			if (code_header != null)
			{
				return code_header.toBytes();
			}

			List<byte> rtn = new List<byte>();
			rtn.AddRange(BitConverter.GetBytes(this._signature));
			rtn.AddRange(BitConverter.GetBytes(this._format_version));
			rtn.AddRange(BitConverter.GetBytes(this._crc16));
			rtn.AddRange(BitConverter.GetBytes(this._image_signature));
			rtn.AddRange(this._image_version);
			rtn.AddRange(BitConverter.GetBytes(this._image_length));

			return rtn.ToArray();
		}

		/// <summary>
		/// Checks only local fields: a data signature, a length other than 0xFFFFFFFF and, when an
		/// entry is given, a matching image signature.
		/// </summary>
		public bool isImageDataOK(FileSystemTable.FileElement fd=null)
		{
			if (!ImageSignature.isDataImage(_signature))
			{
				return false;
			}

			if (_image_length == 0xFFFFFFFF)
			{
				return false;
			}
			if (fd == null)
			{
				return true;
			}
			var s1 = BitConverter.GetBytes(this._image_signature);
			var s2 = ImageSignature.getImageSignature(fd);
			if (!Utils.isSame(s1, s2))
			{
				return false;
			}
			return true;
		}
		public override string ToString()
		{
			StringBuilder sbuf = new StringBuilder();

			sbuf.Append("signature=" + Encoding.ASCII.GetString(BitConverter.GetBytes(this._signature))).Append(Environment.NewLine);
			sbuf.Append("format_version=" + this._format_version).Append(Environment.NewLine);
			sbuf.Append("crc16=" + BitConverter.ToString(BitConverter.GetBytes(this._crc16))).Append(Environment.NewLine);
			sbuf.Append("image_signature=" + Encoding.ASCII.GetString(BitConverter.GetBytes(this._image_signature))).Append(Environment.NewLine);
			sbuf.Append("PRJ=" + this._image_version[0]).Append(Environment.NewLine);
			sbuf.Append("VERSION=" + this._image_version[1]).Append(Environment.NewLine);
			sbuf.Append("image_length=" + this._image_length).Append(Environment.NewLine);

			return sbuf.ToString();
		}
		/// <summary>
		/// Formats the two-byte version through Utils.toVersionText, or returns the code header's
		/// six-part string.
		/// </summary>
		public String ToVersionString()
		{
			if (_code_header == null)
			{
				return Utils.toVersionText(_image_version);
			}
			return _code_header.ToVersionString();
		}
	}
}
