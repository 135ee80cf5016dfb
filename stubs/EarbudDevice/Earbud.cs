// Stand-in for the earbud device: a pair of earbuds as the host sees them through the bud it is
// connected to (the agent). It answers the 'P','A' frames of TwsTester's DeviceObj with 'P','I'
// frames from a small in-memory device: registers, a flash per bud holding the file-system table
// and the images that OTA writes replace, production (MP) data, battery, RSSI and GRS values, MMI
// state events, tracer replies and inquiry results. CRCs are computed with TwsTester's Crc16 and
// Crc32 over what was loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TwsTester;
using TwsTester.enum_struct;

namespace EarbudDevice
{
    public class Earbud
    {
        private const int FLASH_SIZE = 0x200000;
        private const uint SLOT_BASE = 0x10000;
        private const uint SLOT_SIZE = 0x20000;
        private const uint REG_CHIP_ID = 0x4001E688;
        private const uint REG_PMU = 0x4001CE00;
        private const byte OK = 0x00;
        private const byte FAIL = 0x02;
        private const byte NONE = 0xFF;
        private const byte ON_CALL = 0xFD;


        private class Bud
        {
            public readonly byte[] flash = Enumerable.Repeat((byte)0xFF, FLASH_SIZE).ToArray();
            public readonly Dictionary<byte, byte[]> mp = new Dictionary<byte, byte[]>();
            public readonly Dictionary<int, byte[]> nvds = new Dictionary<int, byte[]>();
            public bool right;
            public ushort battery;
        }

        private readonly uint _chipId;
        private readonly bool _standalone;
        private readonly Bud[] _buds = { new Bud(), new Bud() };
        private int _agent;
        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();
        private readonly Dictionary<byte, byte[]> _i2c = new Dictionary<byte, byte[]>();
        private readonly Dictionary<byte, uint[]> _dsp = new Dictionary<byte, uint[]>();
        private readonly byte[] _sensor = new byte[128];
        private readonly byte[] _ioLevels = new byte[5];
        private readonly byte[][] _d25 = { new byte[32], new byte[32] };
        private readonly ushort[] _touchBase = { 0x0200, 0x0210 };

        private Stream _stream;
        private byte _logSeq;
        private byte[] _readSource = new byte[0];
        private int _readPos;
        private int _maxRead = 256;
        private bool _otaMode;
        private List<byte> _loaded = new List<byte>();
        private uint _loadLength;
        private bool _mmiRegistered;
        private bool _poweredOn = true;
        private bool _onCall;
        private byte _volume = 8;
        private byte _scoVolume = 10;
        private bool _remoteMode;
        private bool _linked;
        private byte _profiles;
        private bool _rfTx;
        private bool _vadReady;
        private bool _d25Ready;
        private bool _headtrackReady;
        private bool _touchTest;

        public Earbud(uint chipId, string bdaddr, bool agentIsRight, bool standalone)
        {
            _chipId = chipId;
            _standalone = standalone;
            _agent = agentIsRight ? 1 : 0;
            byte[] address = bdaddr.Split(':').Select(b => Convert.ToByte(b, 16)).Reverse().ToArray();
            for (int i = 0; i < 2; i++)
            {
                _buds[i].right = i == 1;
                _buds[i].battery = (ushort)(3950 - 50 * i);
                // Each bud keeps its own Bluetooth address (MP id 1, device byte order) and its
                // bond with the phone (NVDS file 1: address, link key) and with its partner
                // (NVDS file 236: type, address, settings).
                byte[] own = (byte[])address.Clone();
                own[0] += (byte)i;
                _buds[i].mp[MP_Struct.MP_IDS_BD] = own;
                byte[] partner = (byte[])address.Clone();
                partner[0] += (byte)(1 - i);
                _buds[i].nvds[1] = new byte[] { 0xC1, 0xB2, 0xA3, 0x94, 0x85, 0x76 }.Concat(Enumerable.Range(0, 16).Select(k => (byte)(0x10 + k))).ToArray();
                _buds[i].nvds[236] = new byte[] { 1 }.Concat(partner).Concat(new byte[13]).ToArray();
                Array.Copy(tableBytes(16), 0, _buds[i].flash, 4, 140);
            }
            _registers[REG_CHIP_ID] = chipId;
            byte part = 147;
            _registers[REG_PMU + 0xEC] = part;
            _registers[REG_PMU + 0xF8] = part;
            _registers[REG_PMU + 0xE0] = (uint)part << 5;
            _sensor[0x0F] = 0x6B;
        }

        private bool is327 { get { return VersionCheckUtil.is327(_chipId); } }

        private bool uses279Commands
        {
            get { return VersionCheckUtil.is279(_chipId) || VersionCheckUtil.is281(_chipId) || is327; }
        }

        private Bud agent { get { return _buds[_agent]; } }

        /// <summary>
        /// Serves one connection until it closes.
        /// </summary>
        public void Serve(Stream stream)
        {
            _stream = stream;
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    byte[] frame;
                    while ((frame = nextFrame(buf)) != null)
                    {
                        try
                        {
                            handle(frame);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            Console.Error.WriteLine("unanswered frame " + BitConverter.ToString(frame) + " : " + ex.Message);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// A whole 'P','A' frame from the front of buf, or null. Type 0x06 frames carry a 16-bit
        /// length in bytes 4-5 that counts from byte 6; the others a 1-byte length in byte 4 that
        /// counts from byte 5.
        /// </summary>
        private static byte[] nextFrame(List<byte> buf)
        {
            int start = 0;
            while (start < buf.Count && !(buf[start] == 'P' && (start + 1 == buf.Count || buf[start + 1] == 'A')))
            {
                start++;
            }
            buf.RemoveRange(0, start);
            if (buf.Count < 5 || (buf[2] == 0x06 && buf.Count < 6))
            {
                return null;
            }
            int total = buf[2] == 0x06 ? 6 + (buf[4] | buf[5] << 8) : 5 + buf[4];
            if (buf.Count < total)
            {
                return null;
            }
            byte[] frame = buf.GetRange(0, total).ToArray();
            buf.RemoveRange(0, total);
            return frame;
        }

        private void send(byte evt, byte sequence, IEnumerable<byte> payload)
        {
            byte[] data = payload.ToArray();
            List<byte> frame = new List<byte> { (byte)'P', (byte)'I', evt, sequence, 0, 0, 0, 0 };
            frame.AddRange(BitConverter.GetBytes((ushort)data.Length));
            frame.AddRange(data);
            _stream.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// A reply (event 1): the command type and sequence, then the data.
        /// </summary>
        private void reply(byte[] cmd, params byte[] data)
        {
            send(0x01, 0xC0, new[] { cmd[2], cmd[3] }.Concat(data));
        }

        private void otaReply(byte[] cmd, byte status, IEnumerable<byte> data = null)
        {
            reply(cmd, new[] { status }.Concat(data ?? new byte[0]).ToArray());
        }

        /// <summary>
        /// Log frames (text and fixed format) are numbered on their own, 0 to 63.
        /// </summary>
        private void log(byte evt, byte[] payload)
        {
            send(evt, (byte)(0xC0 | _logSeq), payload);
            _logSeq = (byte)((_logSeq + 1) & 0x3F);
        }

        private void textLog(string text)
        {
            log(0x02, new byte[2].Concat(Encoding.ASCII.GetBytes(text)).ToArray());
        }

        /// <summary>
        /// A 30-byte fixed-format log: 2 bytes, the format pointer, six 4-byte arguments.
        /// </summary>
        private void fixedLog(uint formatPtr, params uint[] args)
        {
            List<byte> payload = new List<byte> { 0, 0 };
            payload.AddRange(BitConverter.GetBytes(formatPtr));
            for (int i = 0; i < 6; i++)
            {
                payload.AddRange(BitConverter.GetBytes(i < args.Length ? args[i] : 0u));
            }
            log(0x00, payload.ToArray());
        }

        /// <summary>
        /// An event-7 frame: the MMI_P2P_STATE code in byte 10, then its data.
        /// </summary>
        private void mmiState(params byte[] state)
        {
            if (_mmiRegistered)
            {
                send(0x07, 0xC0, state);
            }
        }

        private void handle(byte[] f)
        {
            switch (f[2])
            {
                case 0x02: handleTracer(f, Encoding.ASCII.GetString(f, 5, f.Length - 5)); break;
                case 0x03: handleDebug(f, f.Skip(5).ToArray()); break;
                case 0x04: handleDsp(f, f.Skip(5).ToArray()); break;
                case 0x06: handleOta(f, f[6], f.Skip(7).ToArray()); break;
                case 0x07: handleUser(f, f.Skip(5).ToArray()); break;
                case 0x08: send(0x08, 0xC0, f.Skip(5)); break;
                case 0x0C: handleTouch(f, f.Skip(5).ToArray()); break;
                case 0x0E: handleLinkQuality(f, f.Skip(5).ToArray()); break;
                case 0x0F: handleRfTest(f, f.Skip(5).ToArray()); break;
            }
        }

        #region OTA (type 0x06)

        private void handleOta(byte[] f, byte opcode, byte[] p)
        {
            switch (opcode)
            {
                case 0x23:
                    startRead(f, p[0] == 1, BitConverter.ToUInt32(p, 1), BitConverter.ToUInt32(p, 5));
                    break;
                case 0x24:
                    int count = Math.Min(_maxRead, _readSource.Length - _readPos);
                    otaReply(f, OK, _readSource.Skip(_readPos).Take(count));
                    _readPos += count;
                    break;
                case 0x25:
                    handleIoctl(f, BitConverter.ToUInt32(p, 0), BitConverter.ToUInt32(p, 4), BitConverter.ToUInt32(p, 8));
                    break;
                case 0x30:
                    _otaMode = p[0] == 1;
                    otaReply(f, OK);
                    send(0x06, 0xC0, new byte[] { 0x30, 0x00 });
                    break;
                case 0x31:
                    otaReply(f, OK, BitConverter.GetBytes(agent.battery));
                    fixedLog(0x00010000, agent.battery);
                    break;
                case 0x32:
                    sbyte[] rssi = _standalone ? new sbyte[] { -45, -50, 0, 0 } : new sbyte[] { -45, -50, -38, -39 };
                    otaReply(f, OK, rssi.Select(r => unchecked((byte)r)));
                    break;
                case 0x33:
                    byte grs = (byte)((_standalone ? 0 : 2) | (agent.right ? 1 : 0));
                    otaReply(f, OK, new[] { grs });
                    fixedLog(0x00010010, grs, agent.right ? 'R' : 'L');
                    break;
                case 0x34:
                    imageVersion(f, (OPCODE)p[0], BitConverter.ToUInt16(p, 1));
                    break;
                case 0x35:
                    _loaded.Clear();
                    otaReply(f, _onCall ? ON_CALL : _otaMode ? OK : FAIL);
                    break;
                case 0x36:
                    _loadLength = BitConverter.ToUInt32(p, 1);
                    _loaded = new List<byte>();
                    otaReply(f, _otaMode ? OK : FAIL);
                    break;
                case 0x37:
                    _loaded.AddRange(p);
                    otaReply(f, OK);
                    break;
                case 0x38:
                case 0x3D:
                    uint length = BitConverter.ToUInt32(p, 0);
                    if (length > _loaded.Count)
                    {
                        otaReply(f, FAIL);
                        break;
                    }
                    byte[] region = _loaded.Take((int)length).ToArray();
                    otaReply(f, OK, opcode == 0x38 ? BitConverter.GetBytes(Crc16.ComputeCRC16(region)) : BitConverter.GetBytes(Crc32.crc32_mpeg2(region, 0xFFFFFFFF)));
                    break;
                case 0x39:
                    send(0x06, 0xC0, new byte[] { 0x39, update() ? OK : (byte)1 });
                    break;
                case 0x3A:
                    bool handover = !_standalone && _otaMode;
                    if (handover)
                    {
                        _agent = 1 - _agent;
                    }
                    send(0x06, 0xC0, new byte[] { 0x3A, handover ? OK : (byte)1 });
                    break;
                case 0x3B:
                    otaReply(f, is327 ? FAIL : OK, is327 ? null : agent.flash.Skip(4).Take(140));
                    textLog("File_System_Table_Get_FILE(1)");
                    break;
                case 0x3C:
                case 0x42:
                    otaReply(f, OK);
                    _otaMode = false;
                    _loaded.Clear();
                    _mmiRegistered = false;
                    _poweredOn = true;
                    break;
                case 0x40:
                    otaReply(f, OK, custInfo(p[0]));
                    break;
                case 0x43:
                    byte[] mp;
                    otaReply(f, agent.mp.TryGetValue(p[0], out mp) ? OK : FAIL, mp);
                    break;
                case 0x44:
                    agent.mp[p[0]] = p.Skip(1).ToArray();
                    otaReply(f, OK);
                    break;
                case 0x49:
                    byte[] entry = is327 && p[0] < 32 ? tableBytes(32).Skip(8 + 8 * p[0]).Take(8).ToArray() : null;
                    bool used = entry != null && BitConverter.ToUInt32(entry, 4) != 0xFFFFFFFF;
                    otaReply(f, used ? OK : FAIL, used ? entry : null);
                    break;
                case 0x61:
                case 0x62:
                case 0x64:
                case 0x65:
                    // Test mode and LED mode take 1 byte, LED currents 3, LED PWM 4.
                    otaReply(f, p.Length == (opcode == 0x64 ? 3 : opcode == 0x65 ? 4 : 1) ? OK : FAIL);
                    break;
                case 0x63:
                    otaReply(f, OK, _ioLevels);
                    break;
                case 0x66:
                    bool pin = p[0] < _ioLevels.Length;
                    if (pin)
                    {
                        _ioLevels[p[0]] = p[1];
                    }
                    otaReply(f, pin ? OK : FAIL);
                    break;
                case 0x67:
                    bool whole = p.Length == 2 + p[1] && p[1] >= 1;
                    if (whole)
                    {
                        Array.Copy(p, 3, i2c(p[0]), p[2], Math.Min(p[1] - 1, 256 - p[2]));
                    }
                    otaReply(f, whole ? OK : FAIL);
                    break;
                case 0x68:
                    uint address = BitConverter.ToUInt32(p, 2) & 0xFF;
                    otaReply(f, OK, i2c(p[0]).Skip((int)address).Take(p[6]));
                    break;
                default:
                    otaReply(f, FAIL);
                    break;
            }
        }

        private byte[] i2c(byte slave)
        {
            if (!_i2c.ContainsKey(slave))
            {
                _i2c[slave] = new byte[256];
            }
            return _i2c[slave];
        }

        /// <summary>
        /// Storage read: flash of the agent bud, or registers (4-byte words), read back in
        /// MORE_FRAME chunks.
        /// </summary>
        private void startRead(byte[] f, bool isFlash, uint addr, uint len)
        {
            if (isFlash)
            {
                bool inside = addr + (ulong)len <= FLASH_SIZE;
                _readSource = inside ? agent.flash.Skip((int)addr).Take((int)len).ToArray() : new byte[0];
                _readPos = 0;
                otaReply(f, inside ? OK : FAIL);
                return;
            }
            List<byte> words = new List<byte>();
            for (uint a = addr; a < addr + len; a += 4)
            {
                uint value;
                words.AddRange(BitConverter.GetBytes(_registers.TryGetValue(a, out value) ? value : 0));
            }
            _readSource = words.ToArray();
            _readPos = 0;
            otaReply(f, OK);
        }

        private void handleIoctl(byte[] f, uint sub, uint a, uint b)
        {
            if (sub == 0x5A5A1234)
            {
                _maxRead = (int)Math.Min(b, 1000);
                otaReply(f, OK, BitConverter.GetBytes((uint)_maxRead));
                return;
            }
            if ((sub == 0x0000FACC || sub == 0x0000FACF) && a + (ulong)b <= FLASH_SIZE)
            {
                byte[] region = agent.flash.Skip((int)a).Take((int)b).ToArray();
                otaReply(f, OK, sub == 0x0000FACC ? BitConverter.GetBytes(Crc16.ComputeCRC16(region)) : BitConverter.GetBytes(Crc32.crc32_mpeg2(region, 0xFFFFFFFF)));
                return;
            }
            otaReply(f, FAIL);
        }

        /// <summary>
        /// (offset, size) for each table index: the eleven images have slots of their own; chip
        /// 327 has 32 indexes, the others 16.
        /// </summary>
        private static byte[] tableBytes(int count)
        {
            List<byte> table = new List<byte> { 0x57, 0x49, 0x58, 0x50, 0x02, 0x00, 0xFF, 0xFF };
            int named = Enum.GetValues(typeof(FileSystemTable.ImageName)).Length;
            for (int i = 0; i < count; i++)
            {
                table.AddRange(i < named ? BitConverter.GetBytes(SLOT_BASE + (uint)i * SLOT_SIZE).Concat(BitConverter.GetBytes(SLOT_SIZE)) : Enumerable.Repeat((byte)0xFF, 8));
            }
            table.AddRange(BitConverter.GetBytes(Crc16.ComputeCRC16(table.ToArray())));
            table.AddRange(new byte[] { 0xFF, 0xFF });
            return table.ToArray();
        }

        /// <summary>
        /// The image in a slot of the agent bud, or null when the slot holds none.
        /// </summary>
        private byte[] slotImage(FileSystemTable.ImageName name)
        {
            byte[] slot = agent.flash.Skip((int)(SLOT_BASE + (uint)name * SLOT_SIZE)).Take((int)SLOT_SIZE).ToArray();
            uint signature = BitConverter.ToUInt32(slot, 0);
            if (!ImageSignature.isCodeImage(signature) && !ImageSignature.isDataImage(signature))
            {
                return null;
            }
            return slot.Take((int)img_header_data_t.read(slot).total_length).ToArray();
        }

        private static FileSystemTable.ImageName? nameOf(ushort imageSignature)
        {
            foreach (FileSystemTable.ImageName name in Enum.GetValues(typeof(FileSystemTable.ImageName)))
            {
                if (BitConverter.ToUInt16(ImageSignature.getImageSignature(name), 0) == imageSignature)
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Version bytes of the image that the signature names: its 6 (code header) or 2 (data
        /// header) version bytes, or its customer version most significant byte first. A missing
        /// image or customer version is answered with status 0xFF alone.
        /// </summary>
        private void imageVersion(byte[] f, OPCODE what, ushort imageSignature)
        {
            FileSystemTable.ImageName? name = nameOf(imageSignature);
            byte[] image = name == null ? null : slotImage(name.Value);
            if (image == null)
            {
                otaReply(f, NONE);
                return;
            }
            img_header_data_t header = img_header_data_t.read(image);
            if (what == OPCODE.Image_version)
            {
                otaReply(f, OK, header.ToVersionString().Split('.').Select(byte.Parse));
                return;
            }
            uint customer = header.code_header == null ? 0 : header.code_header.customer_version;
            otaReply(f, customer == 0 ? NONE : OK, customer == 0 ? null : BitConverter.GetBytes(customer).Reverse());
        }

        /// <summary>
        /// Puts the loaded image in the slot that its image signature names, when its header CRCs
        /// hold and it fits.
        /// </summary>
        private bool update()
        {
            try
            {
                byte[] image = _loaded.Take((int)_loadLength).ToArray();
                img_header_data_t header = img_header_data_t.read(image);
                FileSystemTable.ImageName? name = nameOf(header.image_signature);
                List<byte> check = new List<byte>(image);
                if (header.code_header != null)
                {
                    ImageStruct.computeCRC_IMG_CODE(check, true, false);
                }
                else
                {
                    ImageStruct.computeCRC_IMG_DATA(check, true);
                }
                if (name == null || image.Length != _loadLength || image.Length > SLOT_SIZE || !check.SequenceEqual(image))
                {
                    return false;
                }
                uint offset = SLOT_BASE + (uint)name.Value * SLOT_SIZE;
                for (uint i = 0; i < SLOT_SIZE; i++)
                {
                    agent.flash[offset + i] = i < image.Length ? image[i] : (byte)0xFF;
                }
                if (name == FileSystemTable.ImageName.HA_Parameter)
                {
                    send(0x0B, 0xC0, new byte[] { 0x41, 0x00 });
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A settings block of the CUST_DEFAULT image; empty when there is none.
        /// </summary>
        private byte[] custInfo(byte id)
        {
            byte[] cust = slotImage(FileSystemTable.ImageName.CUST_DEFAULT);
            try
            {
                return cust == null ? new byte[0] : Cust_Image.getDataByID(id, cust);
            }
            catch (Exception)
            {
                return new byte[0];
            }
        }

        #endregion

        #region Debug (0x03), DSP (0x04), tracer (0x02)

        private void handleDebug(byte[] f, byte[] p)
        {
            switch (p[0])
            {
                case 0x0A:
                    uint value;
                    _registers.TryGetValue(BitConverter.ToUInt32(p, 1), out value);
                    reply(f, new byte[] { 0x0A, OK }.Concat(BitConverter.GetBytes(value)).ToArray());
                    break;
                case 0x0B:
                    _registers[BitConverter.ToUInt32(p, 1)] = BitConverter.ToUInt32(p, 5);
                    reply(f, 0x0B, OK);
                    break;
                case 0xFD:
                    _mmiRegistered = p[1] == 1;
                    reply(f, 0xFD, OK);
                    break;
                default:
                    reply(f, p[0], 1);
                    break;
            }
        }

        /// <summary>
        /// cmd, 3 bytes, count, count words. A count that does not match the words is refused
        /// with error 1. Each command is traced (event 0x10).
        /// </summary>
        private void handleDsp(byte[] f, byte[] p)
        {
            bool whole = p.Length == 5 + 4 * p[4];
            if (whole)
            {
                _dsp[p[0]] = Enumerable.Range(0, p[4]).Select(i => BitConverter.ToUInt32(p, 5 + 4 * i)).ToArray();
            }
            reply(f, BitConverter.GetBytes(whole ? 0u : 1u));
            if (whole)
            {
                byte[] text = Encoding.ASCII.GetBytes("dsp_cmd=0x" + p[0].ToString("X2") + " params=" + string.Join(",", _dsp[p[0]]));
                send(0x10, 0xC0, BitConverter.GetBytes(text.Length).Take(3).Concat(text));
            }
        }

        /// <summary>
        /// The console: "tracer bdread", "tracer nvdsr N" and "tracer nvdsw N len bytes...".
        /// NVDS file 236 is printed as [type address settings], the others as the phone's
        /// address and link key.
        /// </summary>
        private void handleTracer(byte[] f, string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string text;
            int file;
            byte[] data;
            if (words.Length == 2 && words[1] == "bdread")
            {
                text = "BD_ADDR[" + BitConverter.ToString(agent.mp[MP_Struct.MP_IDS_BD].Reverse().ToArray()) + "]";
            }
            else if (words.Length == 3 && words[1] == "nvdsr" && int.TryParse(words[2], out file))
            {
                if (!agent.nvds.TryGetValue(file, out data))
                {
                    text = "NVDS Read File [" + file + "] not found";
                }
                else if (file == 236)
                {
                    text = "NVDS Read File [" + file + "] [" + data[0].ToString("X2") + " " + hexWords(data.Skip(1).Take(6)) + " " + BitConverter.ToString(data.Skip(7).ToArray()).Replace("-", "") + "]";
                }
                else
                {
                    text = "NVDS Read File [" + file + "] tracer bdaddr " + hexWords(data.Take(6)) + " Link Key[" + BitConverter.ToString(data.Skip(6).ToArray()).Replace("-", "") + "]";
                }
            }
            else if (words.Length >= 4 && words[1] == "nvdsw" && int.TryParse(words[2], out file))
            {
                data = words.Skip(4).Select(w => Convert.ToByte(w.Replace("0x", ""), w.StartsWith("0x") ? 16 : 10)).ToArray();
                bool whole = data.Length == Convert.ToInt32(words[3].Replace("0x", ""), words[3].StartsWith("0x") ? 16 : 10);
                if (whole)
                {
                    agent.nvds[file] = data;
                }
                text = "NVDS Write File [" + file + "] " + (whole ? "OK" : "length error");
            }
            else
            {
                text = "unknown command : " + command;
            }
            send(0x01, 0xC0, new byte[] { 0x02, (byte)(f[3] | 0x80) }.Concat(Encoding.ASCII.GetBytes(text)));
        }

        private static string hexWords(IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => "0x" + b.ToString("X2")));
        }

        #endregion

        #region User commands (0x07): MMI, VAD, D25, head tracking

        private void handleUser(byte[] f, byte[] p)
        {
            ushort id = BitConverter.ToUInt16(p, 0);
            byte sub = p.Length > 2 ? p[2] : (byte)0;
            bool known = id == 0x0008 || id == 0x0020 || id == 0x0030 || id == 0x0040;
            reply(f, p[0], p[1], known ? OK : (byte)1);
            switch (id)
            {
                case 0x0008:
                    mmi(sub, p.Skip(3).ToArray());
                    break;
                case 0x0020:
                    if (sub == 0x00)
                    {
                        _vadReady = true;
                    }
                    else if (sub == 0x01)
                    {
                        send(0x07, 0xC0, new byte[] { 0x20, _vadReady ? OK : (byte)1 });
                    }
                    break;
                case 0x0030:
                    if (sub == 0x00)
                    {
                        _d25Ready = true;
                    }
                    else if (sub == 0x01)
                    {
                        send(0x07, 0xC0, new byte[] { 0x30, _d25Ready ? OK : (byte)1 });
                    }
                    else if (sub == 0x02 && p.Length == 36 && p[3] < 2)
                    {
                        _d25[p[3]] = p.Skip(4).ToArray();
                    }
                    else if (sub == 0x03 && p.Length == 4 && p[3] < 2)
                    {
                        send(0x07, 0xC0, new byte[] { 0x30 }.Concat(_d25[p[3]]));
                    }
                    break;
                case 0x0040:
                    if (sub == 0x00 && p.Length == 14)
                    {
                        _headtrackReady = true;
                        _sensor[0x10] = p[12];
                        _sensor[0x11] = p[13];
                    }
                    else if (sub == 0x01)
                    {
                        send(0x07, 0xC0, new byte[] { 0x60, _headtrackReady ? OK : (byte)1 });
                    }
                    else if (sub == 0x02 && p.Length == 4)
                    {
                        send(0x07, 0xC0, new byte[] { 0x61, _sensor[p[3] & 0x7F] });
                    }
                    break;
            }
        }

        /// <summary>
        /// Chips 279, 281 and 327 take the 279 command table; older chips the legacy one, whose
        /// 0x30/0x31 set the volumes and 0x42 reports them.
        /// </summary>
        private void mmi(byte cmd, byte[] param)
        {
            textLog("MMI_CMD=0x" + cmd.ToString("X2"));
            if (!uses279Commands && (cmd == MMI_Commands.MMI_SET_VOL_IDX || cmd == MMI_Commands.MMI_SET_SCO_VOL_IDX) && param.Length >= 1)
            {
                if (cmd == MMI_Commands.MMI_SET_VOL_IDX)
                {
                    _volume = Math.Min(param[0], (byte)15);
                }
                else
                {
                    _scoVolume = Math.Min(param[0], (byte)15);
                }
            }
            else if (!uses279Commands && cmd == MMI_Commands.MMI_GET_CUR_VOL_IDX)
            {
                send(0x07, 0xC0, new byte[] { (byte)MMI_P2P_STATE.MMI_CMD_RESPONSE, cmd, 0x00, OK, _volume, _scoVolume });
            }
            else if (cmd == MMI_Commands_279.APP_MMI_POWER_OFF_PRESS)
            {
                _poweredOn = false;
                textLog("SET_PWR_OFF");
                mmiState(uses279Commands ? (byte)MMI_P2P_STATE.TR_MMI_STATE_POWER_OFF : (byte)MMI_P2P_STATE.USER_MMI_FSM_STATE_POWER_OFF, 0);
            }
            else if (cmd == MMI_Commands_279.APP_MMI_POWER_ON_PRESS)
            {
                _poweredOn = true;
            }
            else if (cmd == MMI_Commands_279.APP_MMI_ANSWER_CALL)
            {
                _onCall = true;
            }
            else if (cmd == MMI_Commands_279.APP_MMI_TERMINATE_CALL || cmd == MMI_Commands_279.APP_MMI_REJECT_INCOMING_CALL)
            {
                _onCall = false;
            }
            else if (cmd == MMI_Commands.MMI_GET_ALL_STATE)
            {
                mmiState((byte)MMI_P2P_STATE.TR_ALL_STATE, (byte)(_poweredOn ? 1 : 0), (byte)(_onCall ? 1 : 0), (byte)(_linked ? 1 : 0));
            }
        }

        #endregion

        #region Touch (0x0C), link quality and remote link (0x0E), RF test (0x0F)

        private void handleTouch(byte[] f, byte[] p)
        {
            byte status = OK;
            byte[] data = new byte[0];
            switch (p[0])
            {
                case Touch_Commands.TOUCH_TEST_MODE_test_start: _touchTest = true; break;
                case Touch_Commands.TOUCH_TEST_MODE_test_stop: _touchTest = false; break;
                case Touch_Commands.TOUCH_TEST_MODE_calibration: _touchBase[0] = 0x0200; _touchBase[1] = 0x0210; break;
                case Touch_Commands.TOUCH_TEST_GET_BASE_CNT: data = BitConverter.GetBytes(_touchBase[0]).Concat(BitConverter.GetBytes(_touchBase[1])).ToArray(); break;
                case Touch_Commands.TOUCH_TEST_INITIALIZE:
                case Touch_Commands.TOUCH_TEST_MODE_MONITOR_CUS:
                case Touch_Commands.TOUCH_TEST_MODE_IDLE: break;
                default: status = 1; break;
            }
            send(0x01, 0xC0, new[] { p[0], f[3], status }.Concat(data));
            if (_touchTest && p[0] == Touch_Commands.TOUCH_TEST_MODE_test_start)
            {
                send(0x0C, 0xC0, new byte[] { 0x00 }.Concat(BitConverter.GetBytes((ushort)(_touchBase[0] + 0x40))).Concat(BitConverter.GetBytes(_touchBase[1])));
            }
        }

        private void handleLinkQuality(byte[] f, byte[] p)
        {
            switch (p[0])
            {
                case 0xE0:
                    send(0x0E, 0xC0, new byte[] { 0xE0, (byte)(_remoteMode ? 1 : 0) });
                    return;
                case 0xE3:
                    send(0x0E, 0xC0, new byte[] { 0xE3, (byte)(_linked ? 1 : 0) });
                    return;
                case 0xE1:
                    _remoteMode = p[1] == 1;
                    reply(f, OK);
                    return;
                case 0xE2:
                case 0xE5:
                    int addrAt = p[0] == 0xE2 ? 2 : 3;
                    bool connect = p[1] != 0 || p.Length == addrAt + 6;
                    reply(f, connect ? OK : FAIL);
                    if (connect)
                    {
                        _linked = true;
                        _profiles = p[0] == 0xE5 ? p[2] : (byte)0xFF;
                        byte[] remote = p[1] == 0 ? p.Skip(addrAt).Take(6).ToArray() : agent.nvds[1].Take(6).ToArray();
                        // HCI Connection Complete: status, handle, address, ACL, no encryption.
                        send(0x04, 0xC0, new byte[] { 0x04, 0x03, 0x0B, 0x00, 0x01, 0x00 }.Concat(remote).Concat(new byte[] { 0x01, 0x00 }));
                        mmiState((byte)MMI_P2P_STATE.PROFILE_UPDATE, _profiles);
                    }
                    return;
                case 0xE4:
                case 0xE7:
                    bool was = _linked;
                    _linked = false;
                    _profiles = 0;
                    reply(f, was ? OK : FAIL);
                    if (was)
                    {
                        send(0x04, 0xC0, new byte[] { 0x04, 0x05, 0x04, 0x00, 0x01, 0x00, 0x16 });
                        mmiState((byte)MMI_P2P_STATE.PROFILE_UPDATE, 0);
                    }
                    return;
                case 0xF0:
                    reply(f, OK);
                    if (p[1] == 1)
                    {
                        inquiryResult(_buds[1 - _agent]);
                    }
                    return;
                default:
                    reply(f, FAIL);
                    return;
            }
        }

        /// <summary>
        /// 0xF0, address, 2 bytes, class of device, RSSI, 40-byte name: here the partner bud.
        /// </summary>
        private void inquiryResult(Bud bud)
        {
            List<byte> payload = new List<byte> { 0xF0 };
            payload.AddRange(bud.mp[MP_Struct.MP_IDS_BD]);
            payload.AddRange(new byte[2]);
            payload.AddRange(BitConverter.GetBytes(0x240404u));
            payload.Add(unchecked((byte)-52));
            payload.AddRange(Encoding.UTF8.GetBytes("Earbud " + (bud.right ? "R" : "L")).Concat(new byte[40]).Take(40));
            send(0x0E, 0xC0, payload);
        }

        private void handleRfTest(byte[] f, byte[] p)
        {
            bool ok;
            if (p[0] == 0x02)
            {
                ok = !_rfTx && p.Length == 4 && p[1] <= 78;
                _rfTx |= ok;
            }
            else
            {
                ok = p[0] == 0x03 && _rfTx;
                _rfTx &= !ok;
            }
            reply(f, p[0], ok ? OK : (byte)1);
        }

        #endregion
    }
}
