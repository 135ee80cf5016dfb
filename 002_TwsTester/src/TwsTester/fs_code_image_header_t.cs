/*
 * Models the 48-byte header at the start of a code image, followed by an optional data block whose
 * length is stored in _image_offset. read parses the fields in declared order from a little-endian
 * BinaryReader, checks the signature and loads the optional block. toBytes writes the same order
 * back after first resetting _image_offset to the block's real length, so the two round-trip.
 * toDefault builds a header for new data, and the other methods compare signatures against a
 * FileSystemTable entry or format fields for display. image_data is neither read nor written by
 * these methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TwsTester;
using TwsTester.enum_struct.ap;

namespace TwsTester
{
	//typedef struct
	//{
	//    uint32_t            signature;                          /**<  Ϊ0x49464E49 ,文件有效标志 I N F I */
	//    uint32_t            size;	                            /**<  文件头大小: sizeof(fs_code_image_header_t) */
	//    uint16_t            version;                            /**<  文件头版本号: 用于区分文件头类型 */
	//    uint16_t            mic;                                /**<  硬件厂商代码，从0x0000-0x4045预留的厂商代码必须固定表格查找 */
	//    uint8_t             ota_flag;                           /**<  OTA标志位: 目前为0x00，表示 ota 之后生效；为0xFF 表示ota之后不生效；0x7F 仅用于初始化factory_fw时使用，不进行ota的操作 */
	//    uint8_t             rsvd8;                              /**<  保留 */
	//    uint16_t            crc16;                              /**<  文件头 + 文件头(uuid 字段和optional_data)的CRC16 */
	//    char                uuid[8];
	//    uint16_t            image_signature;                    /**<  文件有效性标志位0x4D47: 表示这是一个镜像文件 0x5441:表示这是一个对应MP应用的镜像文件 0x4154:表示是一个应用数据镜像文件*/
	//    uint8_t             image_version_id[6];                /**<  镜像文件版本号，在文件完整性及校验的情况下，RTK芯片只会按照由低到高依次读取该镜像，直到不满足镜像加载条件或者读取到最后的位置*/
	//    uint32_t            image_dest_addr;                    /**<  镜像文件的目的位置，0xFFFFFFFF 表示不在本文件中指定地址，采用layout 文件布局进行管理*/
	//    uint32_t            image_offset;                       /**<  image data 在当前文件中存在的位置*/
	//    uint32_t            image_length;                       /**<  image data length*/
	//    uint16_t            image_encrypt_config;              /**<  加密方式*/
	//    uint16_t            image_encrypt_crc16;                /**<  image of data encrypt-crc16*/
	//} fs_code_image_header_t;

	public class fs_code_image_header_t
	{

		/// <summary>
		/// Matches the fixed fields: 4+4+2+2+1+1+2+8+2+6+4+4+4+2+2 adds up to the 48 bytes that
		/// read and toBytes handle before any optional data.
		/// </summary>
		public static readonly uint struct_len = 48;

		public UInt32 _signature;
		public UInt32 _size;
		public UInt16 _version;
		public UInt16 _mic;
		public byte _ota_flag;
		public byte _rsvd8;
		public UInt16 _crc16;
		/// <summary>
		/// Sized for eight bytes; read replaces the array with whatever ReadBytes(8) returns.
		/// </summary>
		public byte[] _uuid = new byte[8];
		public  UInt16 _image_signature;
		/// <summary>
		/// The six bytes of image_version_id are kept as separate fields and are read and written
		/// in this order: PRJ, MAIN, SUB, HWAIF, CT_DATA, RESOURCE.
		/// </summary>
		public byte _image_version_PRJ;
		public byte _image_version_MAIN;
		public byte _image_version_SUB;
		public byte _image_version_HWAIF;
		public byte _image_version_CT_DATA;
		public byte _image_version_RESOURCE;
		public UInt32 _image_dest_addr;
		public UInt32 _image_offset;
		public UInt32 _image_length;
		public UInt16 _image_encrypt_config;
		public UInt16 _image_encrypt_crc16;
		/// <summary>
		/// The raw optional block. optional_data and customer_version are decoded from it by
		/// OptionalInformation when read loads the block.
		/// </summary>
		public byte[] _optional_data;
		public String optional_data = "";
		public UInt32 customer_version=0;
		public byte[] image_data = null;

		/// <summary>
		/// Header, optional block and image data together; for example, size 48, offset 16 and
		/// length 1000 give 1064 bytes.
		/// </summary>
		public UInt32 total_length
		{
			get
			{
				return _size + _image_offset + _image_length;
			}
		}

		/// <summary>
		/// Copies the first six bytes of image_version in field order; an array shorter than six
		/// throws IndexOutOfRangeException.
		/// </summary>
		public void changeImageVersion(byte[] image_version)
		{
			this._image_version_PRJ = image_version[0];
			this._image_version_MAIN = image_version[1];
			this._image_version_SUB = image_version[2];
			this._image_version_HWAIF = image_version[3];
			this._image_version_CT_DATA = image_version[4];
			this._image_version_RESOURCE = image_version[5];
		}


		/// <summary>
		/// Pads each hex value to at least two digits with no fixed width, so crc16 0xA and encrypt
		/// crc 0x1234 give "0x0A_0x1234".
		/// </summary>
		public string toCrcStr()
		{
			return "0x" + this._crc16.ToString("X").PadLeft(2, '0') + "_0x" + this._image_encrypt_crc16.ToString("X").PadLeft(2, '0');

		}

		/// <summary>
		/// The uuid is encoded as ASCII and cut to eight bytes, and a shorter one leaves the
		/// remaining bytes zero, so "IMGDATA" fills seven bytes and the eighth stays 0.
		/// _optional_data stays null, so toBytes will write _image_offset as 0 rather than the 16
		/// set here.
		/// </summary>
		public static fs_code_image_header_t toDefault(string uuid = "IMGDATA")
		{
			var rtn = new fs_code_image_header_t();
			rtn._signature = BitConverter.ToUInt32(ImageSignature.IMAGE_AWDC, 0);
			rtn._size = 48;
			rtn._version = 4;
			rtn._mic = 0xFFFF;
			rtn._ota_flag = 0x7F;
			rtn._rsvd8 = 0xFF;
			rtn._crc16 = 0;

			byte[] uuid_ary = System.Text.Encoding.ASCII.GetBytes(uuid);

			for (int idx = 0; idx < rtn._uuid.Length; idx++)
			{
				if (idx >= uuid_ary.Length)
				{
					break;
				}
				rtn._uuid[idx] = uuid_ary[idx];
			}
			rtn._image_signature = BitConverter.ToUInt16(ImageSignature.Audio_Data, 0);
			rtn._image_version_PRJ = 1;
			rtn._image_version_MAIN = 3;
			rtn._image_version_SUB = 0;
			rtn._image_version_HWAIF = 0;
			rtn._image_version_CT_DATA = 0;
			rtn._image_version_RESOURCE = 0;
			rtn._image_dest_addr = 0;
			rtn._image_offset = 16;
			rtn._image_length = 0;
			rtn._image_encrypt_config = 0;
			rtn._image_encrypt_crc16 = 0;
			return rtn;
		}

		/// <summary>
		/// The reader must be positioned at the signature. A non-code signature throws
		/// "not_code_image" after four bytes are consumed. When isReadOptinalData is true and
		/// _image_offset is nonzero, that many bytes are read as the optional block, and a value
		/// above 4096 throws; this leaves the reader at the image data. Otherwise _optional_data
		/// becomes an empty array and the reader stays just past the 48 fixed bytes.
		/// </summary>
		public static fs_code_image_header_t read(BinaryReader br, bool isReadOptinalData = true)
		{
			var rtn = new fs_code_image_header_t();

			rtn._signature = br.ReadUInt32();

			if (!ImageSignature.isCodeImage(rtn._signature))
			{
				throw new Exception("not_code_image");
			}

			rtn._size = br.ReadUInt32();
			rtn._version = br.ReadUInt16();
			rtn._mic = br.ReadUInt16();
			rtn._ota_flag = br.ReadByte();
			rtn._rsvd8 = br.ReadByte();
			rtn._crc16 = br.ReadUInt16();


			rtn._uuid = br.ReadBytes(8);
			rtn._image_signature = br.ReadUInt16();
		
			rtn._image_version_PRJ = br.ReadByte();
			rtn._image_version_MAIN = br.ReadByte();
			rtn._image_version_SUB = br.ReadByte();
			rtn._image_version_HWAIF = br.ReadByte();
			rtn._image_version_CT_DATA = br.ReadByte();
			rtn._image_version_RESOURCE = br.ReadByte();

			rtn._image_dest_addr = br.ReadUInt32();

			rtn._image_offset = br.ReadUInt32();
			rtn._image_length = br.ReadUInt32();

			rtn._image_encrypt_config = br.ReadUInt16();
			rtn._image_encrypt_crc16 = br.ReadUInt16();

			if (isReadOptinalData && rtn._image_offset > 0)
			{
				if (rtn._image_offset > 4096)
				{
					throw new Exception("image_offset error : " + rtn._image_offset);

				}

				rtn._optional_data = br.ReadBytes((int)rtn._image_offset);

				OptionalInformation obj1 = new OptionalInformation(rtn._optional_data, false);
				rtn.optional_data = obj1.display_text;
				rtn.customer_version = obj1.getCustomerVersion();

			}
			else
			{
				rtn._optional_data = new byte[0];

			}

			return rtn;
		}

		/// <summary>
		/// Writes the field order that read expects, giving 48 bytes plus the optional block. A
		/// null or empty block adds nothing and sets _image_offset to 0. This call changes
		/// _image_offset on the object itself.
		/// </summary>
		public byte[] toBytes()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				if (this._optional_data != null)
				{
					this._image_offset = (UInt32)this._optional_data.Length;
				}
				else
				{
					this._image_offset = 0;
				}
				BinaryWriter bw = new BinaryWriter(ms);
				bw.Write(this._signature);
				bw.Write(this._size);
				bw.Write(this._version);
				bw.Write(this._mic);
				bw.Write(this._ota_flag);
				bw.Write(this._rsvd8);
				bw.Write(this._crc16);
				bw.Write(this._uuid);
				bw.Write(this._image_signature);
			
				bw.Write(this._image_version_PRJ);
				bw.Write(this._image_version_MAIN);
				bw.Write(this._image_version_SUB);
				bw.Write(this._image_version_HWAIF);
				bw.Write(this._image_version_CT_DATA);
				bw.Write(this._image_version_RESOURCE);

				bw.Write(this._image_dest_addr);
				bw.Write(this._image_offset);
				bw.Write(this._image_length);
				bw.Write(this._image_encrypt_config);
				bw.Write(this._image_encrypt_crc16);
				if (this._optional_data != null && this._optional_data.Length != 0)
				{
					bw.Write(this._optional_data);
				}
				return ms.ToArray();
			}

		}

		/// <summary>
		/// With no file entry, only the signature is checked. Otherwise the two image signature
		/// bytes must also match ImageSignature.getImageSignature(fd).
		/// </summary>
		public bool isImageCodeOK(FileSystemTable.FileElement fd)
		{
			if (!ImageSignature.isCodeImage(_signature))
			{
				return false;
			}
			if(fd==null)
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
		public string getUUID()
		{
			return Utils.getASCII(_uuid);
		}


		/// <summary>
		/// True only when the image signature is AP_Code or AP_Parameter and the UUID text equals
		/// the TABL enum name.
		/// </summary>
		public bool is_AP_Table_Image()
		{
	
			if (_image_signature == BitConverter.ToUInt16(ImageSignature.AP_Code,0)
					|| _image_signature == BitConverter.ToUInt16(ImageSignature.AP_Parameter,0))
			{//app code.

				return this.getUUID().Equals(AP_Element_Table.UUID_Name.TABL.ToString());

			}


			return false;
		}
		/// <summary>
		/// Signatures are shown as the ASCII text of their little-endian bytes, and the uuid
		/// appears twice, once as hex and once as text. A header from read always has a non-null
		/// optional block, so its text is appended; a header from toDefault has none.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sbuf = new StringBuilder();

			sbuf.Append("signature=" + Encoding.ASCII.GetString(BitConverter.GetBytes(this._signature))).Append(Environment.NewLine);
			sbuf.Append("size=" + this._size).Append(Environment.NewLine);
			sbuf.Append("version=" + this._version).Append(Environment.NewLine);
			sbuf.Append("mic=" + this._mic).Append(Environment.NewLine);
			sbuf.Append("ota_flag=" + this._ota_flag).Append(Environment.NewLine);
			sbuf.Append("rsvd8=" + this._rsvd8).Append(Environment.NewLine);
			sbuf.Append("crc16=" + BitConverter.ToString(BitConverter.GetBytes(this._crc16))).Append(Environment.NewLine);
			sbuf.Append("uuid=" + BitConverter.ToString(this._uuid)).Append(Environment.NewLine);
			sbuf.Append("uuid=" + this.getUUID()).Append(Environment.NewLine);
			sbuf.Append("image_signature=" + Encoding.ASCII.GetString(BitConverter.GetBytes(this._image_signature))).Append(Environment.NewLine);
			sbuf.Append("image_version=" + this._image_version_PRJ+"."+ this._image_version_MAIN +"."+ this._image_version_SUB + "."+ this._image_version_HWAIF + "." + this._image_version_CT_DATA +"."+ this._image_version_RESOURCE).Append(Environment.NewLine);
			sbuf.Append("image_dest_addr=0x" + this._image_dest_addr.ToString("X")).Append(Environment.NewLine);
			sbuf.Append("image_offset=0x" + this._image_offset.ToString("X")).Append(Environment.NewLine);
			sbuf.Append("image_length=" + this._image_length).Append(Environment.NewLine);
			sbuf.Append("image_encrypt_config=" + this._image_encrypt_config).Append(Environment.NewLine);
			sbuf.Append("image_encrypt_crc16=" + BitConverter.ToString(BitConverter.GetBytes(this._image_encrypt_crc16))).Append(Environment.NewLine);

			if (this._optional_data != null)
			{
				OptionalInformation obj1 = new OptionalInformation(this._optional_data, true);
				sbuf.Append(Environment.NewLine);
				sbuf.Append(obj1.display_text);
			}

			return sbuf.ToString();
		}


		/// <summary>
		/// Joins the six version bytes with dots; the toDefault values give "1.3.0.0.0.0".
		/// </summary>
		public String ToVersionString()
		{
			StringBuilder sbuf = new StringBuilder();
			sbuf.Append(this._image_version_PRJ + "." + this._image_version_MAIN + "." + this._image_version_SUB + "." + this._image_version_HWAIF + "." + this._image_version_CT_DATA + "." + this._image_version_RESOURCE);
			return sbuf.ToString();
		}

		/// <summary>
		/// The lines are the version, then the trimmed optional text if it is not blank, then the
		/// CRC string from toCrcStr.
		/// </summary>
		public String getVersionOptionalData()
		{
			StringBuilder sbuf = new StringBuilder();
			sbuf.Append(this.ToVersionString());
			if (optional_data != null && optional_data.Trim().Length > 0)
			{
				sbuf.Append(Environment.NewLine);
				sbuf.Append(this.optional_data.Trim());
			}
			

			sbuf.Append(Environment.NewLine);
			sbuf.Append(this.toCrcStr());
			return sbuf.ToString();
		}

	}
}
