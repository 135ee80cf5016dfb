using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ZENLEVIO;
using VELROVIO;
using TwsTester.enum_struct;
using TwsTester.hid;
using TwsTester.mmi_db.dao;
using TwsTester.ota_rd;
using TwsTester.util.bth;
using GRS_STATUS = VELROVIO.AW_SPP.GRS_STATUS;
using RSSI = VELROVIO.AW_SPP.RSSI_VALUE;

namespace TwsTester
{
    /// <summary>
    /// One instance is one device link. All commands share the single parser in rbParser and the
    /// sequence counter in _transmission, so replies are only matched correctly while that parser
    /// receives every byte of this link.
    /// </summary>
    public class DeviceObj : ICommonRW
    {
        /// <summary>
        /// Leaves _devName at its field default "device", which becomes part of the log created
        /// when a port is opened.
        /// </summary>
        public DeviceObj()
        {

        }

        /// <summary>
        /// Base of the register block read by common_read_register_PMU, which adds four bytes per
        /// register index. readPartNo uses the same address written as a literal.
        /// </summary>
        public static readonly uint BASE_ADDR_PMU = 0x4001_CE00;
        /// <summary>
        /// Null until enableHIDMode is called, and null again after disableBLEMode.
        /// </summary>
        public HID HIDObj
        {
            get
            {
                return _hid;
            }
        }

        /// <summary>
        /// Caller-owned record that send_DSP_Command fills with the command name, the exact frame
        /// sent, the reply bytes and the matcher used, so a caller can inspect the raw exchange
        /// after the call.
        /// </summary>
        public class CmdTXRX
        {
            public ResReadInfo rri;
            public ResReadInfo rri_event;
            public String CMD_NAME = "";
            public Byte[] TX = new Byte[0];
            public Byte[] RX = new Byte[0];

        }
        /// <summary>
        /// Static, so one abort() stops the next write() on any instance. write() clears the flag
        /// as it throws, so only one command fails per abort. The open and mode-switch methods also
        /// clear it.
        /// </summary>
        private static bool _isAbort = false;
        /// <summary>
        /// Takes effect only at the next write(). A command already waiting for its reply keeps
        /// waiting until its own timeout.
        /// </summary>
        public static void abort()
        {
            _isAbort = true;
        }



        #region LowPower totpy
        /// <summary>
        /// Turns a register index into an address. Index 3, for example, gives 0x4001_CE00 + 12 =
        /// 0x4001_CE0C, which is then read through the chip-dependent path in common_read_register.
        /// </summary>
        public uint common_read_register_PMU(uint addr, int timeout = 2000)
        {
            addr = BASE_ADDR_PMU + 4 * addr;
            return common_read_register(addr, timeout);
        }
        /// <summary>
        /// Sends a fixed command prefix followed by the flash address and the length, waits for the
        /// standard OTA reply, and takes the 16-bit CRC from reply bytes 13..14.
        /// </summary>
        public uint common_flash_get_crc16(uint addr, uint len, int timeout = 3000)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            // The two-byte length field at [4..5] counts the bytes after itself. Here that is 5
            // fixed bytes plus 4 address bytes plus 4 length bytes = 13 (0x0D), for a 19-byte
            // frame in total.
            byte[] RateCTRL = new byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x0D, 0x00, 0x25, 0xCC, 0xFA, 0x00, 0x00 };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(addr));
            listRateCTRL.AddRange(BitConverter.GetBytes(len));
            RateCTRL = listRateCTRL.ToArray();
            this.write(RateCTRL, "[OTA_CMD_IOCTL][Flash_Get_CRC16]");
            rri_ota_result.isOTACmdOK(timeout, false);
            // A reply needs at least 15 bytes, because the CRC is read from offsets 13 and 14. A
            // missing reply and a short reply raise the same exception.
            if (!rri_ota_result.IS_OK || rri_ota_result.result.Length < 15)
            {
                throw new Exception("OTA_CMD_IOCTL_Flash_Get_CRC16_FAIL");
            }
            ushort crc = BitConverter.ToUInt16(rri_ota_result.result, 13);
            return crc;
        }
        /// <summary>
        /// Same exchange as common_flash_get_crc16 with a different fixed prefix, but the reply
        /// must reach 17 bytes so that a 32-bit CRC can be read from offsets 13..16.
        /// </summary>
        public uint common_flash_get_crc32(uint addr, uint len, int timeout = 3000)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            byte[] RateCTRL = new byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x0D, 0x00, 0x25, 0xCF, 0xFA, 0x00, 0x00 };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(addr));
            listRateCTRL.AddRange(BitConverter.GetBytes(len));
            RateCTRL = listRateCTRL.ToArray();
            this.write(RateCTRL, "[OTA_CMD_IOCTL][Flash_Get_CRC32]");
            rri_ota_result.isOTACmdOK(timeout, false);
            if (!rri_ota_result.IS_OK || rri_ota_result.result.Length < 17)
            {
                throw new Exception("OTA_CMD_IOCTL_Flash_Get_CRC32_FAIL");
            }
            uint crc = BitConverter.ToUInt32(rri_ota_result.result, 13);
            return crc;
        }
        /// <summary>
        /// Chooses the read path by chip. Chips that VersionCheckUtil reports as 279, 281 or 327
        /// use the single debug read in send_ReadReg. Any other chip uses a storage read plus
        /// more-frame reads through readRegister.
        /// </summary>
        public uint common_read_register(uint addr, int timeout = 2000)
        {
            uint len = 4;
            // The chip id is cached, so only the first call after clearCacheData costs an extra
            // register read.
            uint chip_id = getChipID();
            if (VersionCheckUtil.is279(chip_id)
            || VersionCheckUtil.is281(chip_id)
            || VersionCheckUtil.is327(chip_id)
            )
            {
                // This path waits a fixed 3000 ms instead of the timeout argument.
                return send_ReadReg(addr, 3000);
            }
            // readRegister may return more than the 4 requested bytes when a frame carries extra
            // data. Only the first four bytes form the value.
            byte[] ret = readRegister(addr, len, timeout).ToArray();
            return BitConverter.ToUInt32(ret, 0);
        }
        /// <summary>
        /// MethodImplOptions.Synchronized locks the instance for the whole call, so this method
        /// also waits for any thread inside send_OTA_CMD's lock(this) or the other synchronized
        /// methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void send_LQ_DFU_BT_INQUIRY_SCAN(bool is_enable, int timeout = 3000)
        {
            // The HID scanning flag is cleared before the frame is built and then set to the
            // requested state just before sending, so scan results received while the command is
            // in flight are already handled under the new state.
            if (_hid != null)
            {
                _hid.IsScanning = false;
            }
            string cmd_name = "LQ_DFU_BT_INQUIRY_SCAN";

            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xf0);
            listBuf.Add(is_enable ? (byte)0x01 : (byte)0x00);
            byte[] comand = listBuf.ToArray();
            // One-byte length field: every byte after [4]. For this 7-byte frame that is 2 (the
            // sub-command and the enable byte).
            comand[4] = (byte)(comand.Length - 5);
            // The matcher is registered before the write, so a reply that arrives on the receive
            // thread before the wait starts is still captured.
            ResReadInfo rri_event = rbParser.addRRI(0x0e);
            if (_hid != null)
            {
                _hid.IsScanning = is_enable;
            }
            this.write(comand, "[" + cmd_name + "] is_enable=" + is_enable);
            try
            {

                // Two separate failures are reported: no matching reply within the timeout, and a
                // reply whose result flag reports failure.
                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {
            }
        }
        /// <summary>
        /// Uses a short 1200 ms wait, so a silent device reads as an exception and not as "not
        /// connected".
        /// </summary>
        public Boolean get_IS_REMOTE_CONNECTED()
        {
            return send_REMOTE_GET_CONNECT_STATUS(1200) == ZENLEVIO.AW_HID_OTA.HID_Connection_Status.Connected;
        }

        /// <summary>
        /// Gets the status byte through send_LQ_GET without waiting for an acknowledgement. A first
        /// data byte of 1 means Connected, and any other value means Disconnect.
        /// </summary>
        public ZENLEVIO.AW_HID_OTA.HID_Connection_Status send_REMOTE_GET_CONNECT_STATUS(int timeout = 3000)
        {
            string cmd_name = "REMOTE_GET_CONNECT_STATUS";
            // has_ack is false, so only the 'P','I',0x0e event reply is awaited. Its payload after
            // offset 11 is what arrives here.
            Byte[] data_bytes = send_LQ_GET(0xE3, cmd_name, timeout, false);
            _log.log(string.Concat("REMOTE_GET_CONNECT_STATUS=", BitConverter.ToString(data_bytes)));
            if (data_bytes.Length < 1)
            {
                throw new Exception("REMOTE_GET_CONNECT_STATUS reply_data_length_not_enough");
            }
            if (data_bytes == null || data_bytes.Length == 0)
            {
                return ZENLEVIO.AW_HID_OTA.HID_Connection_Status.Disconnect;
            }
            if (data_bytes[0] != 1)
            {
                return ZENLEVIO.AW_HID_OTA.HID_Connection_Status.Disconnect;
            }
            else
            {
                return ZENLEVIO.AW_HID_OTA.HID_Connection_Status.Connected;
            }
        }

        /// <summary>
        /// Builds a connect request from a mode byte and a profile flag byte. With mode 0 a 6-byte
        /// Bluetooth address follows, and with any other mode the frame ends after the profile
        /// flag.
        /// </summary>
        public void send_TX_DG_CREATE_CONNECT_EX(Byte mode, Byte profile_flag, Byte[] bd_addr, Int32 timeout = 3000)
        {
            // The address is required only when mode is 0. For other modes a null bd_addr is
            // accepted and is never read, except by the log line.
            if (mode == 0)
            {
                if (bd_addr == null || bd_addr.Length != 6)
                {
                    throw new Exception("BD_ADDR must be 6 bytes");

                }
            }
            String cmd_name = "TX_DG_CREATE_CONNECT_EX";
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xe5);
            listBuf.Add(mode);
            listBuf.Add(profile_flag);

            if (mode == 0)
            {
                listBuf.AddRange(bd_addr);
            }
            byte[] comand = listBuf.ToArray();
            // With mode 0 the frame is 8 header bytes plus 6 address bytes = 14 bytes, so the
            // length byte is 9. Without an address it is 3.
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = rbParser.addRRI(0x0e);

            this.write(comand, "[" + cmd_name + "] mode=" + mode
                + ", profile_flag=" + profile_flag + (bd_addr == null ? "" : ", " + BitConverter.ToString(bd_addr)));
            try
            {

                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// Same exchange as send_TX_DG_CREATE_CONNECT_EX with sub-command 0xe2 and no profile flag.
        /// Mode 0 again needs a 6-byte address.
        /// </summary>
        public void send_REMOTE_CREATE_CONNET(Byte mode, Byte[] bd_addr, Int32 timeout = 3000)
        {
            if (mode == 0)
            {
                if (bd_addr == null || bd_addr.Length != 6)
                {
                    throw new Exception("BD_ADDR must be 6 bytes");

                }
            }
            String cmd_name = "REMOTE_CREATE_CONNET";
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xe2);
            listBuf.Add(mode);
            if (mode == 0)
            {
                listBuf.AddRange(bd_addr);
            }
            byte[] comand = listBuf.ToArray();
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = rbParser.addRRI(0x0e);

            this.write(comand, "[" + cmd_name + "] mode=" + mode + (bd_addr != null ? "," + BitConverter.ToString(bd_addr) : ""));
            try
            {

                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// A bare sub-command frame (length byte 1) that waits for the acknowledgement event and
        /// throws on silence or on a failure result.
        /// </summary>
        public void send_LQ_DFU_REMOTE_DISCONNECT(int timeout = 3000)
        {
            String cmd_name = "LQ_DFU_REMOTE_DISCONNECT";
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xe4);
            byte[] comand = listBuf.ToArray();
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = rbParser.addRRI(0x0e);

            this.write(comand, "[" + cmd_name + "]");
            try
            {

                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// Sends one profile status byte after sub-command 0xe7, giving a length byte of 2. The
        /// reply is checked the same way as the connect commands.
        /// </summary>
        public void send_TX_DG_DISCONNECT_EX(Byte profile_status, Int32 timeout = 3000)
        {
            String cmd_name = "send_TX_DG_DISCONNECT_EX";
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xe7);
            listBuf.Add(profile_status);
            byte[] comand = listBuf.ToArray();
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = rbParser.addRRI(0x0e);

            this.write(comand, "[" + cmd_name + "]");
            try
            {

                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// Sends 1 for remote mode and 0 for local mode after sub-command 0xe1.
        /// </summary>
        public void send_REMOTE_SET_MODE(Boolean is_remote, int timeout = 3000)
        {
            String cmd_name = "REMOTE_SET_MODE";
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0xe1);
            listBuf.Add(is_remote ? (byte)1 : (byte)0);
            byte[] comand = listBuf.ToArray();
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = rbParser.addRRI(0x0e);

            this.write(comand, "[" + cmd_name + "] is_remote=" + is_remote);
            try
            {

                if (!rri_event.isLinkQuality_OK(timeout))
                {
                    throw new Exception("no response");
                }

                if (!rri_event.RES_OK)
                {
                    throw new Exception("Response fail (" + cmd_name + ")");
                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// Reads the mode byte through send_LQ_GET without an acknowledgement. A first byte of 1
        /// means Remote, and anything else means Local.
        /// </summary>
        public ZENLEVIO.AW_HID_OTA.HID_Mode send_REMOTE_GET_MODE(int timeout = 3000)
        {
            string cmd_name = "REMOTE_GET_MODE";
            Byte[] data_bytes = send_LQ_GET(0xE0, cmd_name, timeout, false);
            _log.log(string.Concat("REMOTE_GET_MODE=", BitConverter.ToString(data_bytes)));
            if (data_bytes.Length < 1)
            {
                throw new Exception("REMOTE_GET_MODE reply_data_length_not_enough");
            }
            if (data_bytes == null || data_bytes.Length == 0)
            {
                return ZENLEVIO.AW_HID_OTA.HID_Mode.Local;
            }
            if (data_bytes[0] != 1)
            {
                return ZENLEVIO.AW_HID_OTA.HID_Mode.Local;
            }
            else
            {
                return ZENLEVIO.AW_HID_OTA.HID_Mode.Remote;
            }
        }
        /// <summary>
        /// Generic getter. It sends a bare sub-command, optionally waits for the acknowledgement
        /// event, then waits for any frame starting 'P','I',0x0e and returns that frame's bytes
        /// after offset 11.
        /// </summary>
        public byte[] send_LQ_GET(Byte cmd_id, string cmd_name, int timeout = 3000, Boolean has_ack = true)
        {

            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x0e);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(cmd_id);
            byte[] comand = listBuf.ToArray();
            comand[4] = (byte)(comand.Length - 5);
            ResReadInfo rri_event = null;
            // Without has_ack no acknowledgement matcher is registered, so the first 'P','I',0x0e
            // frame after the write is taken as the data reply.
            if (has_ack)
            {
                rri_event = rbParser.addRRI(0x0e);
            }
            // This matcher checks only the first three bytes, so it is not tied to the sub-command
            // that was sent.
            ResReadInfo rri_get = new ResReadInfo();
            rri_get.match_seq = new int[] { 0, 1, 2 };
            rri_get.match_data = new Byte[] { (byte)'P', (byte)'I', 0x0e };

            rbParser.addRRI(rri_get);
            this.write(comand, "[" + cmd_name + "]");
            try
            {
                if (rri_event != null)
                {
                    if (!rri_event.isLinkQuality_OK(timeout))
                    {
                        throw new Exception("no response");
                    }

                    if (!rri_event.RES_OK)
                    {
                        throw new Exception("Response fail (" + cmd_name + ")");
                    }
                }

                if (!rri_get.isOK(timeout))
                {
                    throw new Exception("no event reply");
                }

                // The data starts at offset 11. A 13-byte reply gives 2 data bytes, and an 11-byte
                // reply gives an empty array, which the callers shown here reject.
                if (rri_get.result.Length < 11)
                {
                    throw new Exception("Event no reply status");
                }

                byte[] ret = new byte[rri_get.result.Length - 11];
                Array.Copy(rri_get.result, 11, ret, 0, ret.Length);
                return ret;

            }
            finally
            {
            }
        }
        /// <summary>
        /// Debug category 0x03, sub-command 0x0b, followed by the address and the value, each in
        /// BitConverter's byte order. Returns the outcome of the 0x0b acknowledgement check and
        /// throws nothing for a missing reply.
        /// </summary>
        public Boolean send_WriteReg(uint write_address, uint write_value, int timeout = 3000)
        {
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x03);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0x0b);
            listBuf.AddRange(BitConverter.GetBytes(write_address));
            listBuf.AddRange(BitConverter.GetBytes(write_value));
            byte[] RateCTRL = listBuf.ToArray();
            // 6 header bytes plus 8 payload bytes make 14 bytes, so the length byte is 9.
            RateCTRL[4] = (byte)(RateCTRL.Length - 5);
            ResReadInfo aa = rbParser.addRRI(0x03);

            this.write(RateCTRL, "[DEBUG_0B_Write_Reg]"
                + "[" + write_address.ToString("X").PadLeft(8, '0') + "]"
                + "[" + write_value.ToString("X").PadLeft(8, '0') + "]");
            return aa.isCT03DebugOK(0x0b, timeout);


        }

        /// <summary>
        /// Debug read with sub-command 0x0a. The reply must be exactly 18 bytes, and the register
        /// value is read from offsets 14..17.
        /// </summary>
        public uint send_ReadReg(uint read_address, int timeout = 3000)
        {
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A' });
            listBuf.Add(0x03);
            listBuf.Add(0x00);
            listBuf.Add(0x00);
            listBuf.Add(0x0a);
            listBuf.AddRange(BitConverter.GetBytes(read_address));

            byte[] RateCTRL = listBuf.ToArray();
            RateCTRL[4] = (byte)(RateCTRL.Length - 5);
            ResReadInfo rri_debug = rbParser.addRRI(0x03);
            this.write(RateCTRL, "[DEBUG_0A_Read_Reg]"
                + "[" + read_address.ToString("X").PadLeft(8, '0') + "]");
            if (rri_debug.isCT03DebugOK(0x0a, timeout))
            {
                // Any other length, shorter or longer, is rejected and reported with the reply
                // bytes.
                if (rri_debug.result.Length == 18)
                {
                    return BitConverter.ToUInt32(rri_debug.result, 14);

                }
                else
                {
                    throw new Exception("response_length_not_enough\r" + '\b' + BitConverter.ToString(rri_debug.result));
                }
            }
            else
            {
                throw new Exception("no_response");
            }
        }


        /// <summary>
        /// Same as the overload below, without capturing the exchange.
        /// </summary>
        public Boolean send_DSP_Command(String cmd_name, byte dsp_cmd, params uint[] dsp_params)
        {
            return this.send_DSP_Command(null, cmd_name, dsp_cmd, dsp_params);
        }
        /// <summary>
        /// Sends a DSP command with a count byte and 4-byte parameters. It waits 3500 ms for the
        /// DSP reply, returns whether that reply reported success, and throws only when a failed
        /// reply carries an error code.
        /// </summary>
        public Boolean send_DSP_Command(CmdTXRX ctr, String cmd_name, byte dsp_cmd, params uint[] dsp_params)
        {
            // The sequence byte is set here to one more than the last value write() assigned.
            // Because it is never zero, write() leaves it in place and does not advance
            // _transmission for this frame.
            Byte transmission = this._transmission;
            transmission++;
            ResReadInfo rri_dsp = rbParser.addRRI_DSP();
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x04, transmission, 0x00, dsp_cmd, 0x00, 0x00, 0x00 };
            // The parameter count travels as one byte, after the three zero bytes of the fixed
            // header.
            byte param_length = (byte)(dsp_params == null ? 0 : dsp_params.Length);
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(RateCTRL);
            listBuf.Add(param_length);
            if (dsp_params != null)
            {
                foreach (uint p in dsp_params)
                {
                    listBuf.AddRange(BitConverter.GetBytes(p));
                }
            }
            RateCTRL = listBuf.ToArray();
            // Two parameters give 9 fixed bytes, 1 count byte and 8 parameter bytes = 18 bytes, so
            // the length byte is 13.
            RateCTRL[4] = (byte)(RateCTRL.Length - 5);
            if (ctr != null)
            {
                ctr.CMD_NAME = cmd_name;
                ctr.TX = RateCTRL;
            }
            this.write(RateCTRL, "[" + cmd_name + "]");
            Boolean b = rri_dsp.isDSPCmdOK(3500);
            if (ctr != null)
            {
                ctr.RX = rri_dsp.result;
                ctr.rri = rri_dsp;
            }
            // A failed reply of at least 16 bytes carries a 32-bit error code at offsets 12..15,
            // which is thrown in hex. A failed reply that is shorter just returns false.
            if (!b && rri_dsp.result != null)
            {
                if (rri_dsp.result.Length >= 16)
                {

                    uint error_code = BitConverter.ToUInt32(rri_dsp.result, 12);
                    throw new Exception("DSP Response Error : 0x" + error_code.ToString("X"));
                }
            }
            return b;
        }
        #endregion

        /// <summary>
        /// Sets the parser's tracer mode for the length of the call so that the reply text is
        /// collected into TracerResponse, and clears it in finally even when the command throws.
        /// </summary>
        public String write_tracer_res(String str)
        {
            try
            {
                rbParser.IsTracerCmd = true;
                if (this.write_tracer(str))
                {
                    _log.log("[write_tracer_result]" + rbParser.TracerResponse);
                    return rbParser.TracerResponse;
                }
                else
                {
                    throw new Exception("tracer no response : " + str);
                }
            }
            finally
            {
                rbParser.IsTracerCmd = false;
            }
        }
        /// <summary>
        /// Returns the value after _transmission without storing it. Values above 0x80 wrap to 1,
        /// so the result is always between 1 and 0x80.
        /// </summary>
        private Byte nextTransmission()
        {
            Byte transmission = this._transmission;

            transmission++;
            if (transmission > 0x80)
            {
                transmission = 0x01;
            }
            return transmission;
        }
        /// <summary>
        /// Sends an ASCII tracer command and waits up to timeout for a reply matched on
        /// 'P','I',0x01 at the start, 0x02 at offset 10 and the computed byte at offset 11. Returns
        /// whether such a reply arrived.
        /// </summary>
        public Boolean write_tracer(String str, Int32 timeout = 3000)
        {
            Byte transmission = this.nextTransmission();
            // Setting the high bit gives the value a reply at offset 11 must carry. Example: a
            // next value of 0x05 becomes 0x85.
            transmission |= 0x80;
            ResReadInfo rri_tracer_response = new ResReadInfo();
            rri_tracer_response.match_seq = new int[] { 0, 1, 2, /*for Response*/10, 11 };
            rri_tracer_response.match_data = new byte[] { 0x50, 0x49, 0x01, 0x02, transmission };
            rbParser.addRRI(rri_tracer_response);
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x02, 0x00, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(RateCTRL);
            // Each char is cast to byte, so only its low 8 bits are sent. Plain ASCII text passes
            // unchanged.
            for (int i = 0; i < str.Length; i++)
            {
                Byte b = (byte)str[i];
                listBuf.Add(b);
            }
            RateCTRL = listBuf.ToArray();
            RateCTRL[4] = (byte)(RateCTRL.Length - 5);
            this.write(RateCTRL, "[write_tracer]" + '[' + str + ']');
            // The check, lock, recheck, wait sequence means the thread sleeps only if no reply has
            // matched yet. Monitor.Wait releases the lock and returns when the matcher object is
            // pulsed or the timeout ends.
            if (!rri_tracer_response.IS_OK)
            {
                lock (rri_tracer_response)
                {
                    if (!rri_tracer_response.IS_OK)
                    {
                        Monitor.Wait(rri_tracer_response, timeout);
                    }
                }
            }
            if (rri_tracer_response.IS_OK && rri_tracer_response.result != null)
            {
                // The reply text starts at offset 12, after the header and the two matched bytes
                // at 10 and 11. It is only logged here, and callers who need it read
                // TracerResponse.
                if (rri_tracer_response.result.Length > 11)
                {
                    String tracer_res = System.Text.Encoding.ASCII.GetString(rri_tracer_response.result, 12, rri_tracer_response.result.Length - 12);
                    if (_log != null)
                    {
                        _log.writeText("[write_tracer_result]" + tracer_res);
                    }
                }
            }

            return rri_tracer_response.IS_OK;
        }

        #region property


        /// <summary>
        /// Last values from the status queries, reset to Unknow by clearCacheData.
        /// </summary>
        private GRS_STATUS _grs_status = GRS_STATUS.Unknow;
        private GRS_STATUS2 _grs_status2 = GRS_STATUS2.Unknow;

        /// <summary>
        /// Polled by readFlash between frames. readFlash clears it at the start, so it has to be
        /// set from another thread while the read runs.
        /// </summary>
        public Boolean IsAbortReadFlash = false;
        /// <summary>
        /// While true, write() is told not to log and processing() skips text logging, so bulk
        /// more-frame traffic does not flood the log. It is reset in finally blocks.
        /// </summary>
        private Boolean _isMoreFrameRunning = false;
        /// <summary>
        /// _loadMoreCount counts bytes of the image currently being sent, and _loadedCount counts
        /// bytes of images already finished in the current writeFlashOTA2 run.
        /// </summary>
        private Int32 _loadMoreCount = 0;
        private Int32 _loadedCount = 0;
        /// <summary>
        /// Progress callback given a byte count. It fires at most about once per second during a
        /// transfer and once at its end.
        /// </summary>
        public delegate void ReadWriteFlashLengthEventHandler(Int32 len);
        public event ReadWriteFlashLengthEventHandler OnReadWriteFlashLength;

        /// <summary>
        /// Resets both progress counters, so LoadedCount reads 0 until the next transfer.
        /// </summary>
        public void resetCount()
        {
            this._loadMoreCount = 0;
            this._loadedCount = 0;
        }

        /// <summary>
        /// Total progress across a multi-image write: finished images plus the bytes sent so far of
        /// the current one. Example: a 4096-byte image done and 512 bytes of the next sent gives
        /// 4608.
        /// </summary>
        public Int32 LoadedCount
        {
            get
            {
                return this._loadMoreCount + this._loadedCount;
            }
        }

        /// <summary>
        /// General-purpose cache for callers, emptied by clearCacheData and at the start of every
        /// multi-image write.
        /// </summary>
        public System.Collections.Generic.Dictionary<String, Object> CacheData = new Dictionary<string, Object>();
        /// <summary>
        /// Forces a fresh chip id read and fresh status reads, and makes MMI registration state
        /// unknown again. It is called on every open, mode switch and close.
        /// </summary>
        public void clearCacheData()
        {
            this._grs_status = GRS_STATUS.Unknow;
            this._grs_status2 = GRS_STATUS2.Unknow;
            this._chip_id = 0;
            this.CacheData.Clear();
            this._hasRegisteredMMI = false;
        }
        /// <summary>
        /// Number of LOAD_MORE blocks that may be sent ahead of their acknowledgements. With 0,
        /// loadMore uses the stop-and-wait path. writeFlashOTA2 lowers it to 0 after an
        /// acknowledgement shortfall, and it stays 0 until set again.
        /// </summary>
        protected Int32 _pre_sent_count = 2;
        /// <summary>
        /// Hidden from the designer property grid and from designer serialization.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public Int32 OTA_PreSentCount
        {
            get
            {
                return _pre_sent_count;
            }
            set
            {
                _pre_sent_count = value;
            }
        }
        #endregion


        #region OTA Command

        /// <summary>
        /// Zero marks "not read yet", so a chip that really reports id 0 is read again on every
        /// call.
        /// </summary>
        public UInt32 getChipID()
        {
            if (_chip_id == 0)
            {
                _chip_id = readChipID();
            }
            return _chip_id;
        }

        /// <summary>
        /// Writes bytes to an I2C slave. The length field counts opcode, slave address and count
        /// byte plus the data: 4 data bytes give 7.
        /// </summary>
        public void send_OTA_CMD_WRITE_I2C(Byte slave_address, Byte[] data)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x00, 0x00, 0x67, slave_address, (byte)data.Length };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(data);
            RateCTRL = listRateCTRL.ToArray();
            // The two-byte length is written into [4..5] after the data is appended, low byte
            // first.
            byte[] len_bytes = BitConverter.GetBytes((UInt16)(data.Length + 3));
            RateCTRL[4] = len_bytes[0];
            RateCTRL[5] = len_bytes[1];
            this.write(RateCTRL, "[CMD_WRITE_I2C]");
            // If the wait fails but IS_OK is set, a reply did match and "Response fail" is thrown.
            // Otherwise the failure is reported as the command failing.
            if (rri_ota_result.isOTACmdOK(3000, false))
            {
                return;
            }
            if (rri_ota_result.IS_OK)
            {
                throw new Exception("Response fail");
            }
            throw new Exception("CMD_WRITE_I2C fail");
        }
        /// <summary>
        /// Reads read_size bytes from an I2C slave at a 4-byte register address. address_size tells
        /// the device how many of those address bytes apply.
        /// </summary>
        public Byte[] send_OTA_CMD_READ_I2C(Byte slave_address, Byte address_size, UInt32 read_address, Byte read_size)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x00, 0x00 };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.Add(0x68);
            listRateCTRL.Add(slave_address);
            listRateCTRL.Add(address_size);
            listRateCTRL.AddRange(BitConverter.GetBytes(read_address));
            listRateCTRL.Add(read_size);
            RateCTRL = listRateCTRL.ToArray();
            // Fixed length 8: opcode, slave, address size, 4 address bytes and the read size byte.
            byte[] len_bytes = BitConverter.GetBytes((UInt16)8);
            RateCTRL[4] = len_bytes[0];
            RateCTRL[5] = len_bytes[1];
            this.write(RateCTRL, "[CMD_READ_I2C]");
            if (rri_ota_result.isOTACmdOK(3000, false))
            {
                // The data is the reply beyond offset 13, so the returned length follows the reply
                // and not read_size.
                Byte[] b = new Byte[rri_ota_result.result.Length - 13];
                Array.Copy(rri_ota_result.result, 13, b, 0, b.Length);
                return b;
            }
            if (rri_ota_result.IS_OK)
            {
                throw new Exception("Response fail");
            }
            throw new Exception("CMD_READ_I2C fail");
        }


        /// <summary>
        /// Writes a block of data under a one-byte id. The length field counts opcode and id plus
        /// the data, and the wait is 5000 ms.
        /// </summary>
        public void send_OTA_CMD_WRITE_MP_DATA(Byte mp_id, Byte[] data)
        {

            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x00, 0x00, 0x44, mp_id };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(data);
            RateCTRL = listRateCTRL.ToArray();
            byte[] len_bytes = BitConverter.GetBytes((UInt16)(data.Length + 2));
            RateCTRL[4] = len_bytes[0];
            RateCTRL[5] = len_bytes[1];
            this.write(RateCTRL, "[CMD_WRITE_MP_DATA_BY_ID]");
            if (rri_ota_result.isOTACmdOK(5000, false))
            {
                return;
            }
            if (rri_ota_result.IS_OK)
            {
                throw new Exception("Response fail");
            }
            throw new Exception("Write MP data fail");
        }

        /// <summary>
        /// Length 2 covers the opcode and the id. The returned bytes are the reply beyond offset
        /// 13.
        /// </summary>
        public Byte[] send_OTA_CMD_READ_MP_DATA(Byte mp_id)
        {

            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x43, mp_id };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            RateCTRL = listRateCTRL.ToArray();
            this.write(RateCTRL, "[CMD_READ_MP_DATA_BY_ID]");
            if (rri_ota_result.isOTACmdOK(3000, false))
            {
                Byte[] b = new Byte[rri_ota_result.result.Length - 13];
                Array.Copy(rri_ota_result.result, 13, b, 0, b.Length);
                return b;
            }
            if (rri_ota_result.IS_OK)
            {
                throw new Exception("Response fail");
            }
            throw new Exception("No response");
        }


        /// <summary>
        /// Reads the TWS setting block and reports true when bit 0 of its first byte is clear. An
        /// empty block gives false.
        /// </summary>
        public Boolean get_IS_Stereo()
        {
            byte[] bb = this.send_OTA_CMD_READ_CUST_INFO(Cust_Image.CUST_IDS_TWS_SETTING);
            return (bb.Length == 0 ? false : (bb[0] & 0x01) == 0);
        }

        /// <summary>
        /// Returns the reply beyond offset 13 for one customer info id, and throws on any failed
        /// wait.
        /// </summary>
        public Byte[] send_OTA_CMD_READ_CUST_INFO(Byte cust_id)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x40, cust_id };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            RateCTRL = listRateCTRL.ToArray();
            this.write(RateCTRL, "[CMD_READ_CUST_INFO]");
            if (rri_ota_result.isOTACmdOK(3000, true))
            {
                Byte[] b = new Byte[rri_ota_result.result.Length - 13];
                Array.Copy(rri_ota_result.result, 13, b, 0, b.Length);
                return b;
            }

            throw new Exception("No response");
        }
        /// <summary>
        /// Cached chip id: 0 until read, set by readChipID and cleared by clearCacheData.
        /// </summary>
        private UInt32 _chip_id = 0;
        /// <summary>
        /// Reads the chip id register and caches it. It goes through readRegister and not
        /// common_read_register, because the latter asks getChipID for the id and would call back
        /// into this method while the cache is still 0.
        /// </summary>
        public UInt32 readChipID()
        {
            UInt32 addr = 0x4001_E688;
            UInt32 len = 0x00000004;

            List<Byte> data = this.readRegister(addr, len);
            if (data.Count < 4)
            {
                throw new Exception("Read ChipID fail");
            }
            _chip_id = BitConverter.ToUInt32(data.ToArray(), 0);
            return _chip_id;
        }

        /// <summary>
        /// Returns the part number byte from a chip-dependent PMU register. 281 uses offset 0xEC,
        /// 327 uses 0xF8, and other chips take bits 5..12 of the word at offset 0xE0.
        /// </summary>
        public Byte readPartNo()
        {
            uint part_number = getChipID();
            UInt32 addr = 0x4001_CE00;
            if (VersionCheckUtil.is281(part_number))
            {
                return (byte)(this.common_read_register(addr + 0xec, 2000) & 0xFF);
            }
            else if (VersionCheckUtil.is327(part_number))
            {
                return (byte)(this.common_read_register(addr + 0xF8, 2000) & 0xFF);
            }
            else
            {
                UInt32 addr2 = addr + 0xE0;
                UInt32 len = 0x00000004;

                List<Byte> data = this.readRegister(addr2, len);
                UInt32 a = BitConverter.ToUInt32(data.ToArray(), 0);
                // Example: a word of 0x00001FE0 shifted right by 5 gives 0xFF, and masking keeps
                // 0xFF.
                return (byte)((UInt32)(a >> 5) & 0xFF);
            }
        }

        /// <summary>
        /// Sends a bare one-byte OTA opcode and returns the matcher whatever the outcome, so
        /// callers check IS_OK and the reply length themselves.
        /// </summary>
        public ResReadInfo send_OTA_CMD(Byte val, String cmd_name = "", Int32 timeout = 3000)
        {
            // lock(this) serialises these generic commands against each other and against the
            // synchronized methods, so two threads cannot interleave a frame and its reply wait
            // here.
            lock (this)
            {


                Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, val };
                ResReadInfo rri_ota_result = rbParser.addRRI_OTA();
                this.write(RateCTRL, "[" + cmd_name + "]");
                rri_ota_result.isOTACmdOK(timeout, false);
                return rri_ota_result;
            }
        }

        /// <summary>
        /// Sends opcode 0x33 and keeps only the low two bits of reply byte 13. Example: 0x06 gives
        /// status 2. The value is cached in _grs_status, and Unknow is returned on failure.
        /// </summary>
        public GRS_STATUS send_OTA_CMD_GRS_STATUS(Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD(0x33, "CMD_GRS_STATUS", timeout);

            if (rri_ota_result.IS_OK)
            {
                if (rri_ota_result.result.Length >= 14)
                {
                    int status = (rri_ota_result.result[13] & 0x03);
                    _grs_status = (GRS_STATUS)status;
                    return _grs_status;
                }
            }

            return GRS_STATUS.Unknow;
        }
        /// <summary>
        /// Same query as send_OTA_CMD_GRS_STATUS, but the whole byte 13 is cast to GRS_STATUS2.
        /// </summary>
        public GRS_STATUS2 send_OTA_CMD_GRS_STATUS2(Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD(0x33, "CMD_GRS_STATUS", timeout);
            if (rri_ota_result.IS_OK)
            {
                if (rri_ota_result.result.Length >= 14)
                {
                    int status = rri_ota_result.result[13];
                    _grs_status2 = (GRS_STATUS2)status;
                    return _grs_status2;
                }
            }

            return GRS_STATUS2.Unknow;
        }



        /// <summary>
        /// Sends opcode 0x32 and reads four signed RSSI bytes from offsets 13..16. On failure or a
        /// short reply the struct is returned with its default values.
        /// </summary>
        public RSSI send_OTA_CMD_GET_RSSI(Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD(0x32, "GET_RSSI", timeout);
            RSSI rssi = new RSSI();
            if (rri_ota_result.IS_OK)
            {
                if (rri_ota_result.result.Length >= 17)
                {
                    // Each byte is reinterpreted as signed, so 0xC4 becomes -60.
                    sbyte[] sb = new sbyte[]
                    {(sbyte) rri_ota_result.result[13],
                    (sbyte) rri_ota_result.result[14],
                    (sbyte) rri_ota_result.result[15],
                    (sbyte) rri_ota_result.result[16]
                    };
                    rssi.Left_AP_RSSI = sb[0];
                    rssi.Right_AP_RSSI = sb[1];
                    rssi.Left_PTP_RSSI = sb[2];
                    rssi.Right_PTP_RSSI = sb[3];
                }
            }
            return rssi;
        }

        /// <summary>
        /// Reads an unsigned 16-bit value from offsets 13..14. -1 marks failure, a value an
        /// unsigned 16-bit reading can never take.
        /// </summary>
        public Int32 send_OTA_CMD_GET_BATTERY(Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD(0x31, "GET_BATTERY", timeout);

            if (rri_ota_result.IS_OK)
            {
                if (rri_ota_result.result.Length >= 15)
                {
                    return BitConverter.ToUInt16(rri_ota_result.result, 13);
                }
            }
            return -1;
        }


        /// <summary>
        /// Builds the 327 file system table locally. It takes 8 fixed header bytes, then offset and
        /// size for 32 indexes queried one at a time, then a CRC16 and two 0xFF bytes, and hands
        /// the image to FileSystemTable.
        /// </summary>
        public FileSystemTable send_OTA_CMD_GET_FILESYSTEM_TABLE_327()
        {

            Byte[] data_bytes = new byte[]
            {
                0x57,0x49,0x58,0x50,0x02,0x00, 0xFF, 0xFF
            };
            List<byte> listAll = new List<byte>();
            listAll.AddRange(data_bytes);
            // 32 queries of 8 bytes each add 256 bytes. One failed index query throws and aborts
            // the whole table.
            for (Byte i = 0; i < 32; i++)
            {
                FileSystemTable.FileElement file_element = this.send_OTA_CMD_GET_FILESYSTEM_INDEX(i);
                listAll.AddRange(BitConverter.GetBytes(file_element.offset));
                listAll.AddRange(BitConverter.GetBytes(file_element.size));
            }
            // The CRC covers the 8 header bytes and the 256 entry bytes. With the two trailing
            // 0xFF bytes the image is 268 bytes long.
            listAll.AddRange(BitConverter.GetBytes(Crc16.ComputeCRC16(listAll.ToArray())));
            listAll.AddRange(new byte[] { 0xFF, 0xFF });
            return new FileSystemTable(listAll.ToArray(), C_PROJECT.project_id_327);
        }

        /// <summary>
        /// Gets the table by the route the link supports: built per index for 327, read straight
        /// from flash when a receive limit is known, or fetched with opcode 0x3B. Returns null when
        /// the last route gets no reply.
        /// </summary>
        public FileSystemTable send_OTA_CMD_GET_FILESYSTEM_TABLE()
        {
            if (VersionCheckUtil.is327(this.getChipID()))
            {
                return this.send_OTA_CMD_GET_FILESYSTEM_TABLE_327();
            }

            Byte project_id = PartNameUtil.getProjectId(this.getChipID());

            // _RxMaxLength is set only for the enduro HID vendor. In that case the 140 table bytes
            // are read from flash address 4 and not through the table opcode.
            if (_RxMaxLength > 0)
            {
                //data_bytes must be multiple of 4
                return new FileSystemTable(this.readFlash(4, 140).ToArray(), project_id);
            }
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] data_bytes = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, 0x3B };
            if (this.write(data_bytes, "[OTA_CMD_GET_FILESYSTEM_TABLE]") == false)
            {
                return null;
            }
            if (rri_ota_result.isOTACmdOK(3000, false))
            {
                // The table is the 140 bytes starting at reply offset 13.
                Byte[] b = new Byte[140];
                Array.Copy(rri_ota_result.result, 13, b, 0, b.Length);
                return new FileSystemTable(b, project_id);
            }
            else
            {
                // After a failed wait, the buffered byte count is logged and the parser buffer is
                // emptied so stale bytes cannot match later commands.
                rbParser.getBufCount();
                rbParser.clearBuf();
                return null;
            }
        }
        /// <summary>
        /// Sends opcode 0x65 with an enable byte and three LED bytes, giving length 5, and throws
        /// if no successful reply arrives within 3000 ms.
        /// </summary>
        public void send_CMD_SET_LED_PWM(Boolean enable_pwm, Byte led1, Byte led2, Byte led3)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] data_byte = new Byte[] {  (byte)'P', (byte)'A', 0x06, 0x00, 0x05, 0x00,
                                        (byte)0x65, (byte)0x00,(byte)0x00,(byte)0x00,(byte)0x00 };
            data_byte[7] = (byte)(enable_pwm ? 0x01 : 0x00);
            data_byte[8] = led1;
            data_byte[9] = led2;
            data_byte[10] = led3;
            Byte[] RateCTRL = data_byte;
            this.write(RateCTRL, "[CMD_SET_LED_PWM]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
        }
        /// <summary>
        /// Sends opcode 0x64 with three LED bytes, giving length 4.
        /// </summary>
        public void send_CMD_SET_LED_CURRENT(Byte led1, Byte led2, Byte led3)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x04, 0x00, (byte)0x64,
                (byte)led1,(byte)led2,(byte)led3 };

            this.write(RateCTRL, "[CMD_SET_LED_CURRENT]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
        }

        /// <summary>
        /// Sends opcode 0x62 with one mode byte.
        /// </summary>
        public void send_OTA_CMD_SET_LED(Byte mode)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, (byte)0x62, (byte)mode };

            this.write(RateCTRL, "[CMD_SET_LED]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
        }

        /// <summary>
        /// Sends opcode 0x66 with a pin byte and a level byte, giving length 3.
        /// </summary>
        public void send_OTA_CMD_SET_IO_LEVEL(Byte gpio_pin, Byte gpio_level)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x03, 0x00, (byte)0x66, (byte)gpio_pin, (byte)gpio_level };

            this.write(RateCTRL, "[CMD_SET_IO_LEVEL]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
        }

        /// <summary>
        /// Returns five level bytes from reply offsets 13..17. A reply shorter than 18 bytes is
        /// rejected.
        /// </summary>
        public byte[] send_OTA_CMD_GET_IO_LEVEL()
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, 0x63 };

            this.write(RateCTRL, "[CMD_GET_IO_LEVEL]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
            if (rri_ota_result.result.Length < 18)
            {
                throw new Exception("response data length not enough");
            }
            byte[] io_levels = new byte[5];
            Array.Copy(rri_ota_result.result, 13, io_levels, 0, io_levels.Length);
            return io_levels;
        }
        /// <summary>
        /// Sends 1 to enter test mode and 0 to leave it, after opcode 0x61.
        /// </summary>
        public void send_OTA_CMD_TEST_MODE(bool is_enter_test_mode)
        {
            byte mode = (is_enter_test_mode ? (byte)0x01 : (byte)0x00);
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, (byte)0x61, mode };

            this.write(RateCTRL, "[CMD_TEST_MODE]");
            if (!rri_ota_result.isOTACmdOK(3000, true))
            {
                throw new Exception("No response");
            }
        }

        /// <summary>
        /// Issues a storage read with isFlash false, then collects more-frame payloads until at
        /// least len bytes arrived or timeout milliseconds have passed since the read started.
        /// </summary>
        public List<byte> readRegister(uint addr, uint len, long timeout = 10 * 1000)
        {
            Boolean isWrite = false;
            Boolean isFlash = false;
            if (!this.send_OTA_CMD_STORAGE(addr, len, isWrite, isFlash))
            {
                throw new Exception("OTA_CMD_STORAGE_READ fail");
            }
            List<byte> ret = new List<byte>();
            DateTime sdt = DateTime.Now;
            byte[] data_bytes;
            do
            {
                data_bytes = this.send_OTA_CMD_MORE_FRAME();
                ret.AddRange(data_bytes);
                // Frames are appended whole, so the result can be longer than len and callers take
                // only the bytes they need.
                if (ret.Count >= len)
                {
                    break;
                }
                TimeSpan st = DateTime.Now.Subtract(sdt);
                if (st.TotalMilliseconds > timeout)
                {
                    throw new Exception("read register timeout");
                }
            } while (true);

            return ret;
        }


        /// <summary>
        /// Returns the raw customer-defined version for a signature. An empty signature gives an
        /// empty array, a 13-byte reply with 0xFF at offset 12 gives four 0xFF bytes, and any other
        /// successful reply gives the bytes beyond offset 13.
        /// </summary>
        public byte[] readCustomer_Defined_Version_bytes(Byte[] sign)
        {
            if (sign == null || sign.Length == 0)
            {
                return new byte[0];
            }
            ResReadInfo rri_ota_result = this.send_OTA_CMD_GET_IMAGE_VERSION(OPCODE.Customer_Defined_Version, sign);

            if (rri_ota_result.IS_OK)
            {
                if (rri_ota_result.result.Length == 13)
                {
                    if (rri_ota_result.result[12] == 0xFF)
                    {
                        return new byte[] { 255, 255, 255, 255 };
                    }
                }
                List<byte> listBytes = new List<byte>();
                for (int j = 13; j < rri_ota_result.result.Length; j++)
                {
                    listBytes.Add(rri_ota_result.result[j]);
                }
                return listBytes.ToArray();
            }
            this._log.log("rbParser.getBufCount()=" + rbParser.getBufCount());
            throw new Exception("read_image_version_fail");
        }

        public String readCustomer_Defined_Version(Byte[] sign)
        {
            byte[] b = this.readCustomer_Defined_Version_bytes(sign);
            // Four 0xFF bytes read as the Int32 -1, so a missing version and an empty result both
            // become an empty string.
            if (b.Length == 0 || (b.Length >= 4 && BitConverter.ToInt32(b, 0) == -1))
            {
                return "";
            }
            return Utils.toVersionText(b);
        }


        /// <summary>
        /// Formats the reply bytes beyond offset 13 as decimal numbers joined by dots, so bytes
        /// 1,2,10 give "1.2.10".
        /// </summary>
        public String readImageVersion(Byte[] sign)
        {
            if (sign == null || sign.Length == 0)
            {
                return "";
            }
            ResReadInfo rri_ota_result = this.send_OTA_CMD_GET_IMAGE_VERSION(OPCODE.Image_version, sign);
            if (rri_ota_result.IS_OK)
            {
                StringBuilder sb = new StringBuilder();
                for (int j = 13; j < rri_ota_result.result.Length; j++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(".");
                    }
                    sb.Append(rri_ota_result.result[j]);

                }
                return sb.ToString();
            }
            this._log.log("rbParser.getBufCount()=" + rbParser.getBufCount());
            throw new Exception("No response (read_image_version_fail)");
        }

        /// <summary>
        /// Reads len bytes of flash starting at addr through a storage read followed by more-frame
        /// reads. It can be stopped by timeout, by IsAbortReadFlash, or by three empty frames in a
        /// row.
        /// </summary>
        public List<byte> readFlash(uint addr, uint len, int timeout = 10 * 1000)
        {
            if (!this.send_OTA_CMD_STORAGE_READ(addr, len))
            {
                throw new Exception("OTA_CMD_STORAGE_READ fail");
            }
            List<byte> ret = new List<byte>();
            DateTime sdt = DateTime.Now;
            DateTime logTime = DateTime.Now;
            byte[] data_bytes;
            // The abort flag is cleared at the start, so an abort set before the call has no
            // effect.
            this.IsAbortReadFlash = false;
            // Per-frame logging is suppressed during the read unless HAS_LOG_MORE_FRAME is set.
            _isMoreFrameRunning = true;
            if (HAS_LOG_MORE_FRAME)
            {
                _isMoreFrameRunning = false;
            }
            try
            {
                Int32 zero_length_count = 0;
                do
                {
                    data_bytes = this.send_OTA_CMD_MORE_FRAME();
                    ret.AddRange(data_bytes);
                    if (ret.Count >= len)
                    {
                        break;
                    }
                    TimeSpan st = DateTime.Now.Subtract(sdt);
                    if (st.TotalMilliseconds > timeout)
                    {
                        throw new Exception("read flash timeout");
                    }
                    // Progress is reported at most once a second and only while the read is still
                    // short of len.
                    if (this.OnReadWriteFlashLength != null)
                    {
                        if (DateTime.Now.Subtract(logTime).TotalSeconds > 1)
                        {
                            this.OnReadWriteFlashLength(ret.Count);
                            logTime = DateTime.Now;
                        }
                    }
                    if (this.IsAbortReadFlash)
                    {
                        throw new Exception("User Abort");
                    }
                    // Empty frames are tolerated twice in a row and the third one throws. Any
                    // non-empty frame resets the count.
                    if (data_bytes.Length == 0)
                    {
                        zero_length_count++;
                        if (zero_length_count < 3)
                        {
                            continue;
                        }
                        else
                        {

                            throw new Exception("read data length not enough, 0x" + ret.Count.ToString("X") + "< 0x" + len.ToString("X"));
                        }
                    }
                    else
                    {
                        zero_length_count = 0;
                    }
                } while (true);
            }
            finally
            {
                _isMoreFrameRunning = false;
            }
            return ret;
        }
        #endregion

        #region OTA 2.0 upgrade
        /// <summary>
        /// Converts an image list to a name-keyed dictionary. A later image with the same name
        /// replaces an earlier one.
        /// </summary>
        public void writeFlashOTA2(System.Collections.Generic.List<ReadImageFile.ImageInfo> list)
        {
            Dictionary<FileSystemTable.ImageName, List<byte>> dic = new Dictionary<FileSystemTable.ImageName, List<byte>>();

            foreach (ReadImageFile.ImageInfo ii in list)
            {
                List<byte> bb = new List<byte>();
                bb.AddRange(ii.data);
                dic[ii.name] = bb;
            }
            this.writeFlashOTA2(dic);
        }


        public event MMIStateEventHandler MMIStateEvent;
        public event AllDataEventHandler AllDataEvent;


        public event CF1MessageHandler onCF1MessageEvent;
        public event TouchLiveReportHandler onTouchLiveReport;
        public event HIDScanResultHandler onHIDScanResult;
        public event HAMessageHandler onHAMessageNotify;
        public event DSPLogMessageHandler onDSPLogEvent;

        /// <summary>
        /// Writes several images in the order from getImageOrder. Each image is first checked
        /// against the device's file system table (except on a dock HID link), per-image status
        /// text is kept in dicWriteStatus, and one retry per image is allowed when isRetry is set.
        /// </summary>
        public void writeFlashOTA2(Dictionary<FileSystemTable.ImageName, List<Byte>> dicUpdatingImages, Dictionary<FileSystemTable.ImageName, String> dicWriteStatus = null, Boolean isRetry = false, Boolean isAutoReplaceMP = true)
        {
            this._loadedCount = 0;
            this._loadMoreCount = 0;
            this.CacheData.Clear();
            FileSystemTable fs = null;
            // No table is read on a dock HID link, so the existence and size checks below are
            // skipped there.
            if (this._hid == null || !this._hid._is_logi_dock)
            {
                fs = this.send_OTA_CMD_GET_FILESYSTEM_TABLE();
                if (fs == null)
                {
                    throw new Exception("no response");
                }
            }

            List<FileSystemTable.ImageName> orderImageNames = this.getImageOrder(dicUpdatingImages);
            if (fs != null)
            {
                foreach (FileSystemTable.ImageName name in orderImageNames)
                {
                    List<Byte> bytes = dicUpdatingImages[name];
                    FileSystemTable.FileElement fe = fs.getFileElement(name);
                    if (fe == null)
                    {
                        throw new Exception("DUT have no this element : " + name);
                    }
                    // An image larger than the slot the table allocates is rejected before
                    // anything is written.
                    if (bytes.Count > fe.size)
                    {
                        throw new Exception("Image [" + fe.name + "] size exceed FileSystemTable allocated");
                    }
                }
            }
            // Every image is first marked "not_update_yet", so after a failure the caller can see
            // which images were never attempted.
            if (dicWriteStatus != null)
            {
                foreach (FileSystemTable.ImageName name in orderImageNames)
                {
                    dicWriteStatus[name] = "not_update_yet";
                }
            }
            foreach (FileSystemTable.ImageName name in orderImageNames)
            {
                List<Byte> bytes = dicUpdatingImages[name];
                try
                {
                    _log.log("[writeFlashOTA2]" + name.ToString() + "=" + bytes.Count.ToString());
                    this.writeFlashOTA2(bytes);
                    if (dicWriteStatus != null)
                    {
                        dicWriteStatus[name] = "update_successfully";
                    }
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                    // Without isRetry the first failure ends the whole run. With it, the image is
                    // written once more, and a second failure marks it and ends the run.
                    if (!isRetry)
                    {
                        if (dicWriteStatus != null)
                        {
                            dicWriteStatus[name] = "update_fail";
                        }
                        throw ex;
                    }
                    else
                    {
                        _log.log("retry_writeFlashOTA2");
                        try
                        {
                            this.writeFlashOTA2(bytes);
                            if (dicWriteStatus != null)
                            {
                                dicWriteStatus[name] = "update_successfully";
                            }
                        }
                        catch (Exception ex2)
                        {
                            if (dicWriteStatus != null)
                            {
                                dicWriteStatus[name] = "update_fail";
                            }
                            throw ex2;
                        }
                    }
                }
                // Finished bytes move into _loadedCount and the per-image counter restarts, which
                // keeps LoadedCount rising across images.
                _loadedCount += bytes.Count;
                _loadMoreCount = 0;
            }
        }
        /// <summary>
        /// Puts image names missing from the fixed list first, in the dictionary's key order, then
        /// the listed ones in list order, so code images such as MCU_CODE come last.
        /// </summary>
        private List<FileSystemTable.ImageName> getImageOrder(Dictionary<FileSystemTable.ImageName, List<Byte>> dicUpdatingImages)
        {
            List<FileSystemTable.ImageName> keys = new List<FileSystemTable.ImageName>();
            keys.AddRange(dicUpdatingImages.Keys);


            FileSystemTable.ImageName[] orderList = new FileSystemTable.ImageName[] { FileSystemTable.ImageName.CUST_DEFAULT
                , FileSystemTable.ImageName.DSP_PARAM , FileSystemTable.ImageName.MP_DATA, FileSystemTable.ImageName.AUDIO_DATA,
                FileSystemTable.ImageName.ANC_Parameter,FileSystemTable.ImageName.HA_Parameter,
                FileSystemTable.ImageName.AP_Parameter,FileSystemTable.ImageName.DHA_CODE,FileSystemTable.ImageName.AP_Code,
                FileSystemTable.ImageName.DSP_CODE , FileSystemTable.ImageName.MCU_CODE };
            // Example: keys MCU_CODE, X and DSP_PARAM, where X is not listed, give X, DSP_PARAM,
            // MCU_CODE.
            List<FileSystemTable.ImageName> lowOrders = new List<FileSystemTable.ImageName>();
            foreach (FileSystemTable.ImageName key in orderList)
            {
                if (keys.Contains(key))
                {
                    lowOrders.Add(key);
                    keys.Remove(key);
                }
            }
            List<FileSystemTable.ImageName> newOrder = new List<FileSystemTable.ImageName>();
            newOrder.AddRange(keys);
            newOrder.AddRange(lowOrders);
            return newOrder;
        }
        /// <summary>
        /// Writes one image and chooses a retry from the failure message. Each retry path runs the
        /// write again once, and an exception from that retry propagates.
        /// </summary>
        public void writeFlashOTA2(List<Byte> listBuf, Boolean has_update = true)
        {
            try
            {
                this.writeFlashOTA2_imp(listBuf, has_update);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                if (ex.Message == null)
                {
                    throw ex;
                }
                // An acknowledgement shortfall switches to stop-and-wait by setting the pre-sent
                // count to 0, which also applies to every later write on this instance.
                if (ex.Message.StartsWith("more_frame_ack_not_enough"))
                {
                    _log.log("retry_pre_sent_count=0");
                    _pre_sent_count = 0;
                    this.writeFlashOTA2_imp(listBuf, has_update);
                }
                else if (ex.Message.StartsWith("CRC32 Error") || ex.Message.StartsWith("CRC Error"))
                {
                    _log.log("retry_crc_error");
                    this.writeFlashOTA2_imp(listBuf, has_update);
                    _log.log("retry_crc_ok");
                }

                else
                {

                    //restart HID 
                    try
                    {
                        // Other failures are retried only on an RTK HID link, after reconnecting.
                        // If the reconnect or the retry throws, that error is logged and the
                        // original exception is thrown.
                        if (this._bleMode == BLEMode.HID
                            && this._hid != null && this._hid.getVendorType() == HID.VendorType.RTK)
                        {
                            this._hid.reconnect();
                            this.writeFlashOTA2_imp(listBuf, has_update);

                            return;
                        }
                    }
                    catch (Exception ex1)
                    {
                        _log.writeError(ex1);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>
        /// One image write in a required order: enter OTA mode, erase the load region, announce the
        /// length, send the blocks, compare CRCs, then optionally apply the update. Erase must come
        /// before loading and the CRC check before the update.
        /// </summary>
        private void writeFlashOTA2_imp(List<Byte> listBuf, Boolean has_update = true)
        {
            _loadMoreCount = 0;
            send_OTA_MODE(true);
            uint chip_id = this.getChipID();
            Int32 erase_timeout = 3000;
            // The 281 erase may take up to 20000 ms, while other chips allow 3000 ms.
            if (VersionCheckUtil.is281(chip_id))
            {
                erase_timeout = 20000;
            }
            //for 281 Timeout = 20 sec, otherwise 3 sec
            DateTime t1 = DateTime.Now;
            if (!send_OTA_CMD_ERASE_LOAD_REGION(erase_timeout))
            {
                throw new Exception("Erase load region fail");
            }
            log("OTA_CMD_ERASE_LOAD_REGION_time=" + DateTime.Now.Subtract(t1).TotalSeconds);
            // Announces the exact image length with sub-opcode 0, before any block is sent.
            byte OPCODE_1B = 0;
            uint len_P1_4B = (uint)listBuf.Count;
            if (!this.send_OTA_CMD_SET_LOAD_INFO(OPCODE_1B, len_P1_4B))
            {
                throw new Exception("CMD_SET_LOAD_INFO fail");
            }

            this.loadMore(listBuf);

            if (VersionCheckUtil.is279(chip_id)
                || VersionCheckUtil.is281(chip_id)
                || VersionCheckUtil.is327(chip_id)
                )
            {
                // 279, 281 and 327 compare a CRC-32/MPEG-2 computed here (initial value
                // 0xFFFFFFFF) with the one the device computes over the same number of bytes.
                uint crc32_send = Crc32.crc32_mpeg2(listBuf.ToArray(), 0xFFFFFFFF);
                uint crc32_resp = this.send_OTA_CMD_CALC_LOAD_REGION_CRC32((uint)len_P1_4B);
                log("crc32_send=0x" + crc32_send.ToString("X"));
                log("crc32_resp=0x" + crc32_resp.ToString("X"));
                if (crc32_resp != crc32_send)
                {
                    throw new Exception("CRC32 Error");
                }
            }
            else
            {
                // Other chips compare CRC16 values. Both values are logged as bytes so a mismatch
                // can be read from the log.
                UInt16 crc_send = Crc16.ComputeCRC16(listBuf.ToArray());
                byte[] crc_send_bytes = BitConverter.GetBytes(crc_send);
                UInt16 crc_resp = this.send_OTA_CMD_CALC_LOAD_REGION_CRC((uint)len_P1_4B);
                byte[] crc_resp_bytes = BitConverter.GetBytes(crc_resp);

                log("crc16_send=" + BitConverter.ToString(crc_send_bytes));
                log("crc16_resp=" + BitConverter.ToString(crc_resp_bytes));

                if (crc_send != crc_resp)
                {
                    throw new Exception("CRC Error");
                }
            }

            // With has_update false the image stays in the load region and no update is applied.
            // The update waits up to 30000 ms.
            if (has_update)
            {
                Byte sync = 0x00;
                Int32 update_timeout = 30000;

                if (!this.send_OTA_CMD_UPDATE(sync, update_timeout))
                {
                    throw new Exception("OTA_CMD_UPDATE fail");
                }
            }
        }

        /// <summary>
        /// Picks the block size and the sending strategy for the current link, then sends the whole
        /// buffer as LOAD_MORE blocks.
        /// </summary>
        private void loadMore(List<byte> listBuffAll)
        {
            _loadMoreCount = 0;
            // The list of in-flight frames is cleared so entries from an earlier transfer cannot
            // count as unacknowledged here.
            rbParser._listFrameTrx.Clear();
            int block_size = 256;
            if (_bleMode == BLEMode.HID)
            {
                block_size = 240;
                if (this._TxMaxLength > 0)
                {
                    // Ten bytes are kept for framing and the rest rounded down to a multiple of 4.
                    // Example: a 64-byte report gives 64 - 10 = 54, and then 52.
                    block_size = this._TxMaxLength - 3 - 7;//offset=7
                    block_size = block_size - (block_size % 4);
                }
                // A dock link overrides every other size with 48-byte blocks.
                if (this._hid._is_logi_dock)
                {
                    block_size = 48;
                }
            }
            _log.log("block_size=" + block_size);
            if (_bleMode == BLEMode.HID)
            {
                // On HID only the FT260 vendor uses pipelined sending, and only when the pre-sent
                // count is positive. Other transports need only the positive count.
                if (_hid.getVendorType() == HID.VendorType.FT260 && (_pre_sent_count > 0))
                {
                    this.loadMore_imp(listBuffAll, block_size);
                    return;
                }
                else
                {
                    loadMore_imp_old(listBuffAll, block_size);
                    return;
                }
            }
            else
            {
                if (_pre_sent_count > 0)
                {
                    this.loadMore_imp(listBuffAll, block_size);
                    return;
                }
                else
                {
                    loadMore_imp_old(listBuffAll, block_size);
                    return;
                }
            }


        }

        /// <summary>
        /// Static switch that keeps per-frame logging on during transfers and adds flow-control
        /// trace lines.
        /// </summary>
        public static Boolean HAS_LOG_MORE_FRAME = false;
        /// <summary>
        /// Pipelined sender. Up to _pre_sent_count blocks may be unacknowledged at once, progress
        /// is counted through the parser's OTA reply counter, and at the end it waits for all
        /// acknowledgements, falling back to a CRC32 check of the load region if they fall short.
        /// </summary>
        private void loadMore_imp(List<byte> listBuffAll, int block_size)
        {
            List<List<byte>> listLoadMore = Utils.formBatch(listBuffAll.ToArray(), block_size, true);

            _isMoreFrameRunning = true;
            if (HAS_LOG_MORE_FRAME)
            {
                _isMoreFrameRunning = false;
            }
            DateTime curTime = DateTime.Now;
            // Turns on the parser's reply counting, and makes write() record every frame in
            // _listFrameTrx, until the finally block turns it off.
            rbParser.IsCountResponseOTA = true;
            try
            {
                _log.log("_pre_sent_count=" + this._pre_sent_count);

                for (int i = 0; i < listLoadMore.Count; i++)
                {
                    List<byte> listLoadBuf = listLoadMore[i];

                    // Blocks before index _pre_sent_count never wait for an acknowledgement. Later
                    // blocks wait unless the backlog check below clears the flag.
                    Boolean isWaitAck = (i >= _pre_sent_count);

                    // deltaCount is the number of blocks sent whose acknowledgement has not yet
                    // been counted.
                    int deltaCount = i - this.rbParser.CountResponesOTA;


                    DateTime logTime = DateTime.Now;
                    // Holds back while more than _pre_sent_count blocks are outstanding, polling
                    // every 100 ms. If that lasts more than 3000 ms for one block, the transfer
                    // throws.
                    while ((deltaCount - _pre_sent_count) > 0)
                    {
                        if (HAS_LOG_MORE_FRAME)
                        {
                            this._log.log("wait_moreFrameCount...###############################################, deltaCount=" + deltaCount);
                        }
                        Thread.Sleep(100);
                        deltaCount = i - this.rbParser.CountResponesOTA;
                        if (DateTime.Now.Subtract(logTime).TotalMilliseconds > 3000)
                        {
                            throw new Exception("OTA_CMD_LOAD_MORE timeout");
                        }
                    }
                    if (HAS_LOG_MORE_FRAME)
                    {
                        _log.log("\tdeltaCount=" + deltaCount);
                    }
                    // Example with a count of 2: at block 2 with no acknowledgements the backlog
                    // is 2, which is not above 2, so the block is sent and waits for its own
                    // acknowledgement. With one acknowledgement the backlog is 1 and the block
                    // goes without waiting.
                    if (deltaCount < _pre_sent_count)
                    {
                        isWaitAck = false;
                    }

                    if (HAS_LOG_MORE_FRAME)
                    {
                        _log.log("\tTX_count=" + (i + 1) + ",isWaitAck=" + isWaitAck);
                    }

                    if (!send_OTA_CMD_LOAD_MORE(listLoadBuf.ToArray(), isWaitAck))
                    {
                        int remain_buf_count = rbParser.getBufCount();
                        _log.log("remain_buf_count=" + remain_buf_count);
                        throw new Exception("OTA_CMD_LOAD_MORE fail");
                    }
                    _loadMoreCount += listLoadBuf.Count;
                    if (OnReadWriteFlashLength != null)
                    {
                        if (DateTime.Now.Subtract(curTime).TotalSeconds > 1)
                        {
                            OnReadWriteFlashLength(_loadMoreCount);
                            curTime = DateTime.Now;
                        }
                    }
                }


                // The final progress report is the full buffer length, however the last block was
                // split.
                _loadMoreCount = listBuffAll.Count;
                if (OnReadWriteFlashLength != null)
                {
                    OnReadWriteFlashLength(_loadMoreCount);
                }


                // Waits up to 200 × 20 ms = 4 seconds for the counter to reach the number of
                // blocks. Once it does, any frames still in _listFrameTrx are logged and treated
                // as failure.
                for (int i = 0; i < 200; i++)
                {
                    if (this.rbParser.CountResponesOTA < listLoadMore.Count)
                    {
                        Thread.Sleep(20);
                    }
                    else
                    {
                        for (int i1 = 0; i1 < this.rbParser._listFrameTrx.Count; i1++)
                        {
                            _log.log("OK_listFrameTrx_remain=" + BitConverter.ToString(this.rbParser._listFrameTrx[i1]));
                        }
                        if (this.rbParser._listFrameTrx.Count > 0)
                        {
                            throw new Exception("rbParser._listFrameTrx.Count=" + this.rbParser._listFrameTrx.Count);
                        }
                        return;
                    }
                }
                // The message starts with "more_frame_ack_not_enough", the prefix writeFlashOTA2
                // checks to retry in stop-and-wait mode.
                String reason = "more_frame_ack_not_enough, RX_Count=" + this.rbParser.CountResponesOTA + " ,TX_Count=" + listLoadMore.Count;
                try
                {
                    this.rbParser.IsCountResponseOTA = false;
                    //log all remain
                    for (int i1 = 0; i1 < this.rbParser._listFrameTrx.Count; i1++)
                    {
                        _log.log("_listFrameTrx_remain=" + BitConverter.ToString(this.rbParser._listFrameTrx[i1]));
                    }
                    //check crc32

                    byte[] send_buff = listBuffAll.ToArray();
                    // Missing acknowledgements are forgiven if the device's CRC32 over the sent
                    // length matches the local one. Any error during that check is logged, and the
                    // shortfall exception follows.
                    uint loadmore_crc32_send = Crc32.crc32_mpeg2(send_buff, 0xFFFFFFFF);
                    uint loadmore_crc32_resp = this.send_OTA_CMD_CALC_LOAD_REGION_CRC32((uint)send_buff.Length);
                    _log.log("load_more_crc32_send=0x" + loadmore_crc32_send.ToString("X").PadLeft(8, '0'));
                    _log.log("load_more_crc32_resp=0x" + loadmore_crc32_resp.ToString("X").PadLeft(8, '0'));
                    if (loadmore_crc32_send == loadmore_crc32_resp)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }
                throw new Exception(reason);
            }
            finally
            {
                _isMoreFrameRunning = false;
                this.rbParser.IsCountResponseOTA = false;
            }
        }


        /// <summary>
        /// Stop-and-wait sender. Each full block waits for its acknowledgement before the next is
        /// built, and a final short block is padded to block_size with 0xFF.
        /// </summary>
        private void loadMore_imp_old(List<byte> listBuffAll, int block_size)
        {
            _isMoreFrameRunning = true;
            if (HAS_LOG_MORE_FRAME)
            {
                _isMoreFrameRunning = false;
            }
            DateTime curTime = DateTime.Now;
            rbParser.IsCountResponseOTA = true;
            try
            {

                List<Byte> listLoadMore = new List<byte>();
                foreach (Byte b in listBuffAll)
                {
                    listLoadMore.Add(b);
                    if (listLoadMore.Count == block_size)
                    {
                        if (!this.send_OTA_CMD_LOAD_MORE(listLoadMore.ToArray(), true))
                        {
                            int remain_buf_count = rbParser.getBufCount();
                            _log.log("remain_buf_count=" + remain_buf_count);
                            throw new Exception("OTA_CMD_LOAD_MORE fail");
                        }
                        _loadMoreCount += listLoadMore.Count;
                        listLoadMore.Clear();
                        if (OnReadWriteFlashLength != null)
                        {
                            if (DateTime.Now.Subtract(curTime).TotalSeconds > 1)
                            {
                                OnReadWriteFlashLength(_loadMoreCount);
                                curTime = DateTime.Now;
                            }
                        }
                    }
                }
                if (listLoadMore.Count > 0)
                {
                    _loadMoreCount += listLoadMore.Count;
                    // Example: 1000 bytes in 256-byte blocks send three full blocks, then 232
                    // bytes plus 24 bytes of 0xFF. _loadMoreCount counts only the 1000 real bytes.
                    if (listLoadMore.Count < block_size)
                    {
                        int remain_buf_count = block_size - listLoadMore.Count;
                        for (int i = 0; i < remain_buf_count; i++)
                        {
                            listLoadMore.Add(0xFF);

                        }
                    }
                    if (!this.send_OTA_CMD_LOAD_MORE(listLoadMore.ToArray(), true))
                    {
                        throw new Exception("send_OTA_CMD_MORE_FRAME FAIL");
                    }
                    if (this.OnReadWriteFlashLength != null)
                    {
                        if (DateTime.Now.Subtract(curTime).TotalSeconds > 1)
                        {
                            this.OnReadWriteFlashLength(_loadMoreCount);
                            curTime = DateTime.Now;
                        }
                    }
                }
                // One final progress report, so the caller always sees the end count even when the
                // last periodic report was skipped.
                if (this.OnReadWriteFlashLength != null)
                {
                    this.OnReadWriteFlashLength(_loadMoreCount);
                }

                for (int i1 = 0; i1 < this.rbParser._listFrameTrx.Count; i1++)
                {
                    _log.log("listFrameTrx_remain=" + BitConverter.ToString(this.rbParser._listFrameTrx[i1]));
                }
            }
            finally
            {
                _isMoreFrameRunning = false;
                this.rbParser.IsCountResponseOTA = false;
            }
        }


        /// <summary>
        /// Flash read request, with isFlash left at its default true.
        /// </summary>
        public Boolean send_OTA_CMD_STORAGE_READ(uint addr, uint len)
        {
            return this.send_OTA_CMD_STORAGE(addr, len, false);
        }

        /// <summary>
        /// Starts a storage read (0x23) or write (0x22) with a flash/register flag, a 4-byte
        /// address and a 4-byte length. The data itself moves in later more-frame or load-more
        /// frames.
        /// </summary>
        public Boolean send_OTA_CMD_STORAGE(uint addr, uint len, Boolean isWrite, Boolean isFlash = true)
        {
            byte v2 = (isWrite ? (byte)0x22 : (byte)0x23);
            String cmd_name = isWrite ? "OTA_CMD_STORAGE_WRITE" : "OTA_CMD_STORAGE_READ";
            cmd_name = cmd_name + ",len=" + len;
            // Addresses must be 4-byte aligned, otherwise the call throws before anything is sent.
            if (addr % 4 != 0)
            {
                throw new Exception("address must be multiple of 4");
            }
            // Lengths are rounded up to a multiple of 4. Example: 10 becomes 12 and 12 stays 12.
            if (len % 4 != 0)
            {
                len = len + 4 - (len % 4);
            }
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte isFlashVal = (byte)(isFlash ? 0x01 : 0x00);
            // Fixed length 10: opcode, flag, 4 address bytes and 4 length bytes.
            byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x0A, 0x00, v2, isFlashVal };

            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(addr));
            listRateCTRL.AddRange(BitConverter.GetBytes(len));
            RateCTRL = listRateCTRL.ToArray();

            if (!this.write(RateCTRL, cmd_name))
            {
                throw new Exception("write COM port fail");
            }

            return rri_ota_result.isOTACmdOK(3000, false);
        }

        /// <summary>
        /// Erases the load region with opcode 0x35 and returns whether the reply matched.
        /// </summary>
        public Boolean send_OTA_CMD_ERASE_LOAD_REGION(Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD(0x35, "ERASE_LOAD_REGION", timeout);
            if (rri_ota_result != null)
            {
                if (rri_ota_result.result.Length >= 13)
                {
                    // 0xFD in byte 12 means the device refuses to erase and throws
                    // AW_HS_Oncall_Exception.
                    if (rri_ota_result.result[12] == 0xFD)
                    {
                        throw new AW_HS_Oncall_Exception("");
                    }
                }
            }
            return rri_ota_result.IS_OK;
        }

        /// <summary>
        /// Tells the device the largest read block to use: a start value of 1 and a maximum length,
        /// appended to fixed prefix bytes. The matcher is returned for the caller to inspect.
        /// </summary>
        public ResReadInfo send_OTA_CMD_IOCTL_READ_MAX_LEN(uint len = 640, Int32 timeout = 2680)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x0D, 0x00, 0x25, 0x34, 0x12, 0x5A, 0x5A };
            uint start_addr = 1;
            uint max_len = len;
            // BLE112 and BLE267 links always request 360, whatever len was passed. The log label
            // still shows the requested len.
            if (_bleMode == BLEMode.BLE112 || _bleMode == BLEMode.BLE267)
            {
                max_len = 360;
                this._log.log("send_OTA_CMD_IOCTL_READ_MAX_LEN, len=" + max_len);
            }
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(start_addr));
            listRateCTRL.AddRange(BitConverter.GetBytes(max_len));
            RateCTRL = listRateCTRL.ToArray();
            if (!this.write(RateCTRL, "[OTA_CMD_IOCTL][READ_MAX_LEN=" + len + "]"))
            {
                return rri_ota_result;
            }

            rri_ota_result.isOTACmdOK(timeout, false);
            return rri_ota_result;
        }

        /// <summary>
        /// Sends opcode 0x3C with the caller's sync byte and returns whether the OTA reply matched
        /// in time.
        /// </summary>
        public Boolean send_OTA_CMD_REBOOT(Byte sync, Int32 timeout = 3000)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x3C, sync };
            if (!this.write(RateCTRL, "[OTA_CMD_REBOOT]"))
            {
                return false;
            }
            return rri_ota_result.isOTACmdOK(timeout, false);
        }

        /// <summary>
        /// Same as send_OTA_CMD_REBOOT with opcode 0x42 and a fixed 3000 ms wait.
        /// </summary>
        public Boolean send_OTA_CMD_REBOOT_AND_POWERON(Byte sync)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x42, sync };
            if (!this.write(RateCTRL, "[OTA_CMD_REBOOT_AND_POWERON]"))
            {
                return false;
            }
            return rri_ota_result.isOTACmdOK(3000, false);
        }

        /// <summary>
        /// A 12-byte reply with status 0 at offset 11 is success. A 12-byte reply with a nonzero
        /// status is retried once, and no reply or any other length returns false without a retry.
        /// </summary>
        public Boolean send_OTA_CMD_HANDOVER(int timeout = 5000)
        {
            ResReadInfo rri_ota_result = this.send_OTA_CMD_HANDOVER_imp(timeout);
            if (rri_ota_result.IS_OK && rri_ota_result.result.Length == 12 && rri_ota_result.result[11] == 0x00)
            {
                return true;
            }
            else if (rri_ota_result.IS_OK && rri_ota_result.result.Length == 12 && rri_ota_result.result[11] != 0x00)
            {
                this.log("retry_handover");
                rri_ota_result = this.send_OTA_CMD_HANDOVER_imp(timeout);
                if (rri_ota_result.IS_OK && rri_ota_result.result.Length == 12 && rri_ota_result.result[11] == 0x00)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Matches a reply by 'P','I',0x06 and opcode 0x3A at offset 10 and waits for it. The
        /// matcher is returned without waiting if the write reports failure.
        /// </summary>
        public ResReadInfo send_OTA_CMD_HANDOVER_imp(int timeout = 5000)
        {
            ResReadInfo rri_handover = new ResReadInfo();
            rri_handover.match_seq = new int[] { 0, 1, 2, 10 };
            rri_handover.match_data = new Byte[] { (byte)'P', (byte)'I', 0x06, 0x3A };
            rbParser.addRRI(rri_handover);
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, 0x3A };
            if (!this.write(RateCTRL, "[OTA_CMD_HANDOVER]"))
            {
                return rri_handover;
            }
            if (!rri_handover.IS_OK)
            {
                lock (rri_handover)
                {
                    if (!rri_handover.IS_OK)
                    {
                        Monitor.Wait(rri_handover, timeout);
                    }
                }
            }
            return rri_handover;
        }


        /// <summary>
        /// Sends one data block with opcode 0x37. With isWaitAck false it returns true straight
        /// after the write and leaves acknowledgement tracking to the caller's counters.
        /// </summary>
        public Boolean send_OTA_CMD_LOAD_MORE(Byte[] buf, Boolean isWaitAck = true)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, 0x37 };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(buf);
            RateCTRL = listRateCTRL.ToArray();
            // The length field counts the opcode plus the block. A 240-byte block gives 241.
            byte[] len_bytes = BitConverter.GetBytes((UInt16)(buf.Length + 1));
            RateCTRL[4] = len_bytes[0];
            RateCTRL[5] = len_bytes[1];

            // Logging of each block follows _isMoreFrameRunning, so bulk transfers stay out of the
            // log.
            this.write(RateCTRL, "[CMD_LOAD_MORE]", !_isMoreFrameRunning);
            if (!isWaitAck)
            {
                return true;
            }
            return rri_ota_result.isOTACmdOK(3000, true);
        }
        /// <summary>
        /// Announces the load: a sub-opcode byte and a 4-byte length after opcode 0x36, giving
        /// length 6.
        /// </summary>
        public Boolean send_OTA_CMD_SET_LOAD_INFO(Byte OPCODE_1B, UInt32 len_P1_4B)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x06, 0x00, 0x36, };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.Add(OPCODE_1B);
            listRateCTRL.AddRange(BitConverter.GetBytes(len_P1_4B));
            RateCTRL = listRateCTRL.ToArray();
            if (!this.write(RateCTRL, "[CMD_SET_LOAD_INFO][len=" + len_P1_4B + "]"))
            {
                return false;
            }
            return rri_ota_result.isOTACmdOK(3000, false);
        }


        /// <summary>
        /// Asks the device for a CRC16 over the first length bytes of the load region. The value
        /// comes from offsets 13..14 of a reply of at least 15 bytes, and a missing or short reply
        /// throws.
        /// </summary>
        public UInt16 send_OTA_CMD_CALC_LOAD_REGION_CRC(UInt32 length)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            //0x38(OPCODE)   CALC_LOAD_REGION_CRC
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x05, 0x00, 0x38, };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(length));
            RateCTRL = listRateCTRL.ToArray();
            if (!this.write(RateCTRL, "[CMD_CALC_LOAD_REGION_CRC]"))
            {
                throw new Exception("CALC CRC Error");
            }
            if (rri_ota_result.isOTACmdOK(3000, false) && rri_ota_result.result.Length >= (13 + 2))
            {
                return BitConverter.ToUInt16(rri_ota_result.result, (4 * 3 + 1));
            }
            else
            {
                throw new Exception("No CRC response");
            }
        }

        /// <summary>
        /// CRC32 counterpart of the method above: opcode 0x3D, and a reply of at least 17 bytes
        /// whose value is read from offsets 13..16.
        /// </summary>
        public UInt32 send_OTA_CMD_CALC_LOAD_REGION_CRC32(UInt32 length)
        {
            this._log.log("send_OTA_CMD_CALC_LOAD_REGION_CRC32");
            ResReadInfo rri_ota_result = rbParser.addRRI(0x06);

            //0x3D(OPCODE)   CALC_LOAD_REGION_CRC32
            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x05, 0x00, 0x3D, };
            List<byte> listRateCTRL = new List<byte>();
            listRateCTRL.AddRange(RateCTRL);
            listRateCTRL.AddRange(BitConverter.GetBytes(length));
            RateCTRL = listRateCTRL.ToArray();
            this.write(RateCTRL, "[CMD_CALC_LOAD_REGION_CRC32]");
            if (rri_ota_result.isOTACmdOK(3000, false) && rri_ota_result.result.Length >= (13 + 4))
            {
                return BitConverter.ToUInt32(rri_ota_result.result, (4 * 3 + 1));
            }
            else
            {
                throw new Exception("No CRC response");
            }
        }

        /// <summary>
        /// Applies the loaded image with opcode 0x39 and the sync byte, waiting up to timeout.
        /// </summary>
        public Boolean send_OTA_CMD_UPDATE(Byte sync, Int32 timeout = 30 * 1000)
        {
            ResReadInfo rri_update = new ResReadInfo();
            rri_update.match_seq = new int[] { 0, 1, 2, /*for Response*/10, 11 };
            // The matcher needs status 0x00 at offset 11, so a reply reporting failure never
            // matches and the call waits out the timeout before returning false.
            rri_update.match_data = new Byte[] { (byte)'P', (byte)'I', 0x06, 0x39, 0x00 };
            rbParser.addRRI(rri_update);
            byte[] RateCTRL = new byte[]
            {
           (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x39, sync
            };

            if (!this.write(RateCTRL, "[OTA_CMD_UPDATE]"))
            {
                return false;
            }
            if (!rri_update.IS_OK)
            {
                lock (rri_update)
                {
                    if (!rri_update.IS_OK)
                    {
                        Monitor.Wait(rri_update, timeout);
                    }
                }
            }

            return rri_update.IS_OK;
        }

        /// <summary>
        /// Fetches the next chunk of a pending storage read and returns the reply bytes beyond
        /// offset 13. An empty array is possible, and the callers shown count or skip it. A missing
        /// reply throws.
        /// </summary>
        public byte[] send_OTA_CMD_MORE_FRAME()
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();


            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x01, 0x00, 0x24 };
            this.write(RateCTRL, "[CMD_MORE_FRAME][READ]", !_isMoreFrameRunning);
            if (!rri_ota_result.isOTACmdOK(5000, false))
            {
                _log.log("rbParser.getBufCount()=" + rbParser.getBufCount());
                throw new Exception("CMD_MORE_FRAME_READ fail");
            }
            byte[] b = new Byte[rri_ota_result.result.Length - 13];
            for (int i = 13; i < rri_ota_result.result.Length; i++)
            {
                b[i - 13] = rri_ota_result.result[i];
            }
            return b;
        }


        /// <summary>
        /// Enters or leaves OTA mode and returns true once the standard OTA reply arrives in 2000
        /// ms.
        /// </summary>
        public Boolean send_OTA_MODE(Boolean isEnter)
        {
            Byte mode = (isEnter ? (byte)0x01 : (byte)0x00);

            byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x30, mode };
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            // A second reply with opcode 0x30 at offset 10 is waited for up to 1000 ms. Its result
            // is only logged and does not change the return value.
            ResReadInfo rri_ota_hctn = new ResReadInfo();
            rri_ota_hctn.match_seq = new int[] { 0, 1, 2, /*for Response*/10 };
            rri_ota_hctn.match_data = new Byte[] { (byte)'P', (byte)'I', 0x06, 0x30 };
            this.addRRI(rri_ota_hctn);

            if (!this.write(RateCTRL, "[OTA_MODE]" + isEnter))
            {
                return false;
            }

            if (!rri_ota_result.isOTACmdOK(2000, false))
            {
                return false;
            }

            Boolean b = rri_ota_hctn.isOK(1000);
            this._log.log("rri_event.isOK=" + b);
            return true;
        }

        /// <summary>
        /// Asks for a version using the opcode and the first two signature bytes, so the signature
        /// must have at least two bytes. The matcher is returned for the caller to check.
        /// </summary>
        public ResReadInfo send_OTA_CMD_GET_IMAGE_VERSION(OPCODE opcode, Byte[] P1Signature)
        {
            log("send_OTA_CMD_GET_IMAGE_VERSION=" + System.Text.Encoding.ASCII.GetString(P1Signature));
            Byte P1 = P1Signature[0];
            Byte P2 = P1Signature[1];

            Byte[] RateCTRL = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x04, 0x00, 0x34,
                (byte)((int)opcode),
                (byte)P1,
                (byte)P2
            };

            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            if (!this.write(RateCTRL, "[OTA_CMD_GET_IMAGE_VERSION]"))
            {
                return rri_ota_result;
            }
            rri_ota_result.isOTACmdOK(3000, false);
            return rri_ota_result;
        }



        #endregion

        #region RF_TEST

        /// <summary>
        /// RF category 0x0F with sub-command 0x02 and channel, power and data-type bytes. It throws
        /// if the matching RF reply does not arrive in 1500 ms.
        /// </summary>
        public void send_RF_TEST_CMD_RF_TX_TEST_START(Byte bt_channel, Byte power_level, Byte data_type)
        {
            Byte[] comamnd = new Byte[]
            {
                 (byte)'P', (byte)'A',0x0f,
                 0x00,0x04,0x02,
                 bt_channel, power_level,data_type
            };
            ResReadInfo rri_event = rbParser.addRRI(0x0F);

            this.write(comamnd, "[CMD_RF_TX_TEST_START]");

            if (!rri_event.isRFTestOK(2, 1500))
            {
                throw new Exception("No response");
            }
        }
        /// <summary>
        /// RF sub-command 0x03 with no parameters. The same 1500 ms reply check applies.
        /// </summary>
        public void send_RF_TEST_CMD_RF_TX_TEST_END()
        {
            Byte[] comamnd = new Byte[]
            {
                 (byte)'P', (byte)'A',0x0f,
                 0x00,0x01,0x03
            };

            ResReadInfo rri_event = rbParser.addRRI(0x0F);

            this.write(comamnd, "[CMD_RF_TX_TEST_END]");

            if (!rri_event.isRFTestOK(3, 1500))
            {
                throw new Exception("No response");
            }
        }
        /// <summary>
        /// Reads the offset and size of one file system index.
        /// </summary>
        public FileSystemTable.FileElement send_OTA_CMD_GET_FILESYSTEM_INDEX(byte file_index)
        {
            ResReadInfo rri_ota_result = rbParser.addRRI_OTA();

            Byte[] data_bytes = new Byte[] { (byte)'P', (byte)'A', 0x06, 0x00, 0x02, 0x00, 0x49, file_index };
            this.write(data_bytes, "[CMD_GET_FILESYSTEM_INDEX]");
            Byte[] b = new Byte[8];
            if (!rri_ota_result.isOTACmdOK(3000, false))
            {

                // When the wait fails but a reply did match, all eight bytes are 0xFF, so offset
                // and size both read 0xFFFFFFFF.
                if (rri_ota_result.IS_OK)
                {
                    for (int i = 0; i < b.Length; i++)
                    {
                        b[i] = 0xff;
                    }
                }
                else
                {
                    this._log.log("rbParser.getBufCount()=" + rbParser.getBufCount());
                    throw new Exception("CMD_MORE_FRAME_READ fail");
                }
            }
            else
            {
                b = new byte[rri_ota_result.result.Length - 13];
                Array.Copy(rri_ota_result.result, 13, b, 0, b.Length);
            }
            // Otherwise the payload beyond offset 13 must be exactly 8 bytes: offset at 0..3 and
            // size at 4..7.
            if (b.Length != 8)
            {
                throw new Exception("CMD_GET_FILESYSTEM_INDEX response error");
            }
            FileSystemTable.FileElement file_element = new FileSystemTable.FileElement();
            file_element.name = FileSystemIndex.getImageName(file_index);
            file_element.is_code = FileSystemTable.isCode(file_element.name); ;
            file_element.offset = BitConverter.ToUInt32(b, 0);
            file_element.size = BitConverter.ToUInt32(b, 4);
            return file_element;
        }
        #endregion

        #region for BLE112

        #region MMI Command


        /// <summary>
        /// Options set by open() and the properties. They decide whether a file-system log line
        /// from the device starts automatic MMI registration or the tracer nvdsw write.
        /// </summary>
        private Boolean _isAutoRegMMI;
        private Boolean _isAutoWriteTracerNvdsw;
        private Boolean _isEnableLowPowerMode;
        private Boolean _isWriteTracerNvdswDone;
        private Boolean _isAutoEnableDSPLog;
        /// <summary>
        /// Result of the last registerMMI call, reset by clearCacheData.
        /// </summary>
        private bool _hasRegisteredMMI = false;
        /// <summary>
        /// Set once automatic or on-demand registration succeeds and cleared when a power-off is
        /// seen. isReady uses it to decide whether to register again.
        /// </summary>
        public Boolean _is_reg_MMI;
        /// <summary>
        /// MMI state messages received since the last clear. It is guarded by locking the list
        /// itself, because processing() adds to it on receive threads.
        /// </summary>
        private List<ResMessage> _listLastState = new List<ResMessage>();

        /// <summary>
        /// Serial link. It stays null in HID and stream modes, and closing() sets it back to null.
        /// </summary>
        public SerialPort _port;
        private LogBinMsg _log;
        private String _portname;
        private Int32 _baudrate;
        private HID _hid;
        private BluetoothClient _bc;
        private NetworkStream _network_stream;
        /// <summary>
        /// Last sequence byte write() put into a frame, always between 0 and 0x7F.
        /// </summary>
        private Byte _transmission;
        /// <summary>
        /// Single parser for this link. Every matcher is registered here, and every received byte
        /// is fed here by processing().
        /// </summary>
        private ResBinParser rbParser = new ResBinParser();
        private Boolean _isPowerON = true;
        /// <summary>
        /// Largest report sizes of the HID link. -1 means unknown and selects the default block
        /// size and the table-read route.
        /// </summary>
        internal Int32 _TxMaxLength = -1;
        internal Int32 _RxMaxLength = -1;

        public BLEMode _bleMode = BLEMode.NONE;
        private String _devName = "device";
        /// <summary>
        /// Lengths in milliseconds of the RTS and DTR pulses made by send_MMI_command_tool_define.
        /// </summary>
        public Int32 RTS_ENABLE_TIME = 3450;
        public Int32 DTR_ENABLE_TIME = 100;
        /// <summary>
        /// Updated on each serial receive, so callers can tell how long the port has been silent.
        /// </summary>
        public DateTime LastTimeRX = DateTime.Now;

        private Boolean _isRun = true;


        /// <summary>
        /// While capture is on, write() and processing() append "&gt;&gt;" and "&lt;&lt;" hex lines
        /// to _listTxRx.
        /// </summary>
        private Boolean _islogTxRx = false;
        List<string> _listTxRx = new List<string>();
        /// <summary>
        /// Starts a fresh capture.
        /// </summary>
        public void logTxRx()
        {
            this._islogTxRx = true;
            lock (_listTxRx) _listTxRx.Clear();
        }
        /// <summary>
        /// Returns the captured lines, one per text line, and stops and clears the capture in the
        /// same locked step, so no line is lost between reading and clearing.
        /// </summary>
        public String removeTxRx()
        {
            StringBuilder sb = new StringBuilder();
            lock (_listTxRx)
            {
                foreach (String line in this._listTxRx)
                {
                    sb.Append(line).Append(Environment.NewLine);
                }
                this._islogTxRx = false;
                _listTxRx.Clear();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Optional receiver for a record of each MMI command: port, command name, OK/NG, send time
        /// and reply text.
        /// </summary>
        public ICommandMsg AutoTestCmdMsg
        {
            get
            {
                return _autoTestCmdMsg;
            }
            set
            {
                _autoTestCmdMsg = value;
            }
        }
        private ICommandMsg _autoTestCmdMsg = null;

        public ConnectionType ConnectType
        {
            get
            {
                return _ct;
            }
            set
            {
                _ct = value;
            }
        }
        private ConnectionType _ct = ConnectionType.None;

        /// <summary>
        /// When set, send_MMI_command passes every command from 0xF1 up to the tool handler and
        /// skips the volume translation.
        /// </summary>
        public Boolean Is_279_MMI_cmd
        {
            get { return _is_279_mmmi_cmd; }
            set { this._is_279_mmmi_cmd = value; }
        }

        private Boolean _is_279_mmmi_cmd = false;
        public Boolean IsRun
        {
            get
            {
                return _isRun;
            }
            set
            {
                _isRun = value;
            }
        }


        public Boolean IsAutoEnableDSPLog
        {
            get
            {
                return _isAutoEnableDSPLog;
            }
            set
            {
                _isAutoEnableDSPLog = value;
            }
        }
        /// <summary>
        /// Gates the tracer nvdsw command. When it is false, write_tracer_nvdsw does nothing and
        /// reports success.
        /// </summary>
        public Boolean IsEnableLowPowerMode
        {

            get
            {
                return _isEnableLowPowerMode;
            }
            set
            {
                _isEnableLowPowerMode = value;
            }
        }
        public Boolean IsAutoRegMMI
        {
            get
            {
                return _isAutoRegMMI;
            }
            set
            {
                _isAutoRegMMI = value;
            }
        }


        /// <summary>
        /// The name is used in log file naming when a serial port is opened.
        /// </summary>
        public DeviceObj(String devName)
        {
            _devName = devName;
        }

        public LogBinMsg LogObj
        {
            get
            {
                return _log;
            }
        }
        public String DevName
        {
            get
            {
                return _devName;
            }
        }

        /// <summary>
        /// Empty string while no serial port exists.
        /// </summary>
        public String PortName
        {
            get
            {
                if (_port == null)
                {
                    return "";
                }
                return _port.PortName;
            }
        }
        public SerialPort Port
        {
            get
            {
                return _port;
            }
        }
        public bool IsPowerOn
        {
            get
            {
                return _isPowerON;
            }
        }




        /// <summary>
        /// Lets callers wait for replies the methods here do not cover. The matcher must be added
        /// before the command is written, or a fast reply can be missed.
        /// </summary>
        public void addRRI(ResReadInfo rri)
        {
            rbParser.addRRI(rri);
        }

        #endregion

        /// <summary>
        /// Returns to serial mode: detaches the HID handler, forgets the HID and stream objects and
        /// the report sizes, resets the static default timeout and empties the parser buffer.
        /// </summary>
        public void disableBLEMode()
        {
            this.clearCacheData();
            if (this._hid != null)
            {
                this._hid.onDataNotification -= _hid_onDataNotification;
            }
            this._bleMode = BLEMode.NONE;
            this._hid = null;
            this._network_stream = null;
            this._TxMaxLength = -1;
            this._RxMaxLength = -1;
            _isAbort = false;
            // DefaultTimeout is static, so this reset applies to every instance.
            ResReadInfo.DefaultTimeout = -1;
            rbParser.clearBuf();
        }
        /// <summary>
        /// Switches to HID: fresh log and parser buffer, report sizes and the static default
        /// timeout chosen by vendor, then subscription to the HID data notifications.
        /// </summary>
        public void enableHIDMode(HID hid)
        {
            this._bleMode = BLEMode.HID;
            this._hid = hid;
            this._log = LogBinMsg.getLog();
            rbParser.clearBuf();
            rbParser.setLog(this._log);
            this._TxMaxLength = -1;
            this._RxMaxLength = -1;
            _isAbort = false;
            // Only the enduro vendor reports its lengths, enabling the report-sized blocks in
            // loadMore and the flash route for the table. It also raises the default timeout to
            // 25000 ms, and RTK uses 12000 ms.
            if (this._hid.getVendorType() == HID.VendorType.AWTX_enduro)
            {
                this._TxMaxLength = this._hid.OutputReportLength;
                this._RxMaxLength = this._hid.InputReportLength;
                this._log.log("_TxMaxLength=" + this._TxMaxLength);
                this._log.log("_RxMaxLength=" + this._RxMaxLength);
                ResReadInfo.DefaultTimeout = 25000;
                this._log.log("DefaultTimeout=" + ResReadInfo.DefaultTimeout);
            }
            else if (this._hid.getVendorType() == HID.VendorType.RTK)
            {
                ResReadInfo.DefaultTimeout = 12000;
                this._log.log("DefaultTimeout=" + ResReadInfo.DefaultTimeout);

            }
            // Removing before adding keeps one subscription even when this method is called twice
            // with the same HID.
            this._hid.onDataNotification -= _hid_onDataNotification;
            this._hid.onDataNotification += _hid_onDataNotification;
            this.clearCacheData();
        }

        /// <summary>
        /// Switches to stream mode and starts a new listener thread. Any earlier listener is
        /// interrupted and replaced.
        /// </summary>
        public void enableNetworkStreamMode(NetworkStream ns)
        {
            if (ns == null)
            {
                throw new Exception("NetworkStream can not be empty");
            }
            this._bleMode = BLEMode.NETWORK_STREAM;
            this._network_stream = ns;
            this._log = LogBinMsg.getLog();
            rbParser.clearBuf();
            rbParser.setLog(this._log);
            _isAbort = false;
            _isNetworkStreamRunning = false;
            // Dropping the old thread reference also makes its loop end once its blocking Read
            // returns, because the loop checks that it is still the current listener.
            if (_threadNetworkStream != null)
            {
                _threadNetworkStream.Interrupt();
                _threadNetworkStream = null;
            }
            _isNetworkStreamRunning = true;

            // The listener feeds every received chunk to processing(), as the serial and HID paths
            // do.
            _threadNetworkStream = new Thread(() =>
            {
                this.listen_network_stream();
            });
            _threadNetworkStream.Start();
            this.clearCacheData();
        }

        private Boolean _isNetworkStreamRunning = false;
        private Thread _threadNetworkStream = null;
        /// <summary>
        /// Runs on the listener thread started by enableNetworkStreamMode.
        /// </summary>
        private void listen_network_stream()
        {
            try
            {
                while (this._isNetworkStreamRunning && this._threadNetworkStream == Thread.CurrentThread)
                {
                    Byte[] buf = new Byte[255];
                    // Read blocks until data arrives. A read of 0 bytes means the remote side
                    // closed the stream. The loop also ends when the flag is cleared, when a newer
                    // listener has replaced this one, or when Read throws, and the exception is
                    // logged.
                    Int32 len = this._network_stream.Read(buf, 0, buf.Length);
                    if (len > 0)
                    {
                        // Only the bytes actually read are passed on. The 255-byte buffer is
                        // reused in size but newly allocated each pass.
                        Byte[] b = new Byte[len];
                        Array.Copy(buf, 0, b, 0, b.Length);
                        this.processing(b);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
            }
        }
        /// <summary>
        /// Returns processing()'s partial-frame flag to the HID layer.
        /// </summary>
        private bool _hid_onDataNotification(Byte[] data)
        {
            return this.processing(data);
        }


        public String getPortName()
        {
            return _portname;
        }

        public void clearLastState()
        {
            lock (_listLastState)
            {
                _listLastState.Clear();
            }
        }


        /// <summary>
        /// Stream mode counts as open while a stream is set. Every other mode checks the serial
        /// port.
        /// </summary>
        public Boolean isOpen()
        {
            if (this._bleMode == BLEMode.NETWORK_STREAM)
            {
                return this._network_stream != null;
            }
            else
            {
                return (_port != null && _port.IsOpen);
            }
        }


        #region SPP2
        public void loadTracerDatabase(String fn)
        {
            this.rbParser.loadTracerDatabaes(fn);
            if (fn != null && fn.Length > 0)
            {
                this._isLogFixedLogRawData = true;
            }
            else
            {
                this._isLogFixedLogRawData = true;
            }
        }

        private Boolean _isLogFixedLogRawData = false;
        /// <summary>
        /// Opens a Bluetooth serial-port connection to a paired device and runs it in stream mode.
        /// It throws if the address cannot be parsed or no paired device has it.
        /// </summary>
        public void openSPP2(string bd_addr1)
        {
            this._log = LogBinMsg.getLog();
            if (this.isOpen())
            {
                this.close();
            }

            String bd_addr2 = "";

            try
            {
                Byte[] buf = Utils.toBdAddr(bd_addr1);

                // The address bytes are reversed and formatted without dashes, to compare with the
                // paired device's address string. Example: "11:22:33:44:55:66" is compared as
                // "112233445566", since Utils.toBdAddr gives the bytes in the device's order.
                Array.Reverse(buf);
                bd_addr2 = BitConverter.ToString(buf).Replace("-", "");
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
                throw new Exception("bt_address_format_error : " + bd_addr1);
            }
            this._log.log("bd_addr1=" + bd_addr1);
            this._log.log("bd_addr2=" + bd_addr2);
            // Only already paired devices are searched. Every candidate address is logged.
            List<BluetoothDeviceInfo> list = AW_WIN_SPP.GetPairedDevices();
            BluetoothDeviceInfo bdi = null;
            foreach (BluetoothDeviceInfo a in list)
            {
                this._log.log("DeviceAddress=" + a.DeviceAddress);
                if (a.DeviceAddress.ToString().Equals(bd_addr2))
                {
                    bdi = a;
                    break;
                }
            }
            if (bdi == null)
            {
                throw new Exception("bt_address_not_found");
            }

            // The client is kept in _bc so close() can close it.
            this._bc = new BluetoothClient();
            this._bc.Connect(bdi.DeviceAddress, BluetoothService.SerialPort);
            NetworkStream ns = this._bc.GetStream();
            this.enableNetworkStreamMode(ns);
        }


        #endregion

        #region SPP3
        /// <summary>
        /// Opens the serial port at 8N1 and subscribes to received data, after clearing caches and
        /// the parser buffer. Unlike open(), it does not change the MMI options. On failure the
        /// port is closed, the error logged and rethrown.
        /// </summary>
        public Boolean openSPP(string portname, int baudrate, Boolean isNewLog = true)
        {
            try
            {
                this._portname = portname;
                this._baudrate = baudrate;
                _isAbort = false;

                if (isNewLog)
                {
                    if (this._log != null)
                    {
                        this._log.closeLogFile();
                    }
                    this._log = new LogBinMsg(portname, _devName, false);
                }
                if (this._log == null)
                {
                    this._log = new LogBinMsg(portname, _devName, false);
                }

                // 8 data bits, no parity, one stop bit.
                this._port = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);

                this.log("SerialPort created");
                this._port.ReadBufferSize = 409600;
                this.log("port.ReadBufferSize=" + this._port.ReadBufferSize);
                this._port.WriteBufferSize = 409600;
                this.log("port.WriteBufferSize=" + this._port.WriteBufferSize);
                this._port.WriteTimeout = 3000;
                this._port.ReadTimeout = 3000;
                this._port.Open();
                this.log("port.Open()");
                // Bytes left over from before the open are discarded, so the parser starts at a
                // frame boundary.
                this._port.DiscardInBuffer();
                this._port.DiscardOutBuffer();
                this.clearCacheData();
                rbParser.setLog(_log);
                rbParser.clearBuf();
                // The receive handler is attached last, after the parser is reset, so no received
                // byte reaches a stale buffer.
                this._port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

                this.log("open [" + portname + "] OK, baudrate=" + baudrate);
                return true;
            }
            catch (Exception e)
            {
                if (this._port != null)
                {
                    this._port.Close();
                }
                error(e);
                throw e;

            }
        }
        #endregion
        /// <summary>
        /// Opens the serial port like openSPP and also stores the MMI automation options read by
        /// processing() and isReady(). BufferSize sets both driver buffer sizes.
        /// </summary>
        public Boolean open(string portname, int baudrate, Boolean isAutoRegMMI = false, Boolean isNewLog = false, Boolean isAutoWriteTracerNvdsw = false, Int32 BufferSize = 409600)
        {
            try
            {
                this._portname = portname;
                this._baudrate = baudrate;
                this._isAutoRegMMI = isAutoRegMMI;
                this._isAutoWriteTracerNvdsw = isAutoWriteTracerNvdsw;
                this._isWriteTracerNvdswDone = false;
                _isAbort = false;
                if (isNewLog)
                {
                    if (this._log != null)
                    {
                        this._log.closeLogFile();
                    }
                    // A new log honours the raw fixed-log option. The fallback log below always
                    // passes false.
                    this._log = new LogBinMsg(portname, _devName, this._isLogFixedLogRawData);
                }
                if (this._log == null)
                {
                    this._log = new LogBinMsg(portname, _devName, false);
                }
                this._port = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);
                this.log("SerialPort created, baudrate=" + this._port.BaudRate);
                this._port.ReadBufferSize = BufferSize;
                this.log("port.ReadBufferSize=" + this._port.ReadBufferSize);
                this._port.WriteBufferSize = BufferSize;
                this.log("port.WriteBufferSize=" + this._port.WriteBufferSize);
                this._port.Open();
                this.log("port.Open()");
                // Timeouts are set after Open here, while openSPP sets them before.
                this._port.WriteTimeout = 3000;
                this._port.ReadTimeout = 3000;
                this._port.DiscardInBuffer();
                this._port.DiscardOutBuffer();
                this.clearCacheData();
                rbParser.setLog(_log);
                rbParser.clearBuf();
                this._port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                this._portname = portname;
                this._baudrate = baudrate;
                this.log("open [" + portname + "] OK, baudrate=" + baudrate);
                return true;
            }
            catch (Exception e)
            {
                if (_port != null)
                {
                    this._port.Close();
                }
                error(e);
                throw e;

            }
        }



        private void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            this._log.log("_port_ErrorReceived_EventType=" + e.EventType);
        }

        public void browserLog()
        {
            if (this._log != null)
            {
                this._log.browserLog();
            }
        }
        /// <summary>
        /// Logs message, type and stack trace. Without a device log the shared log from
        /// LogBinMsg.getLog() is used, so errors before an open are still recorded.
        /// </summary>
        public void error(Exception ex)
        {
            if (this._log != null)
            {
                this._log.writeError("[" + ex.Message + "][" + ex.GetType().ToString() + "]");
                this._log.writeError(ex.StackTrace);
            }
            else
            {
                LogBinMsg lb = LogBinMsg.getLog();
                lb.writeError("[" + ex.Message + "][" + ex.GetType().ToString() + "]");
                lb.writeError(ex.StackTrace);
            }
        }

        public void error(String msg)
        {
            if (this._log != null)
            {
                this._log.writeError(msg);
            }
        }

        public void changeLogFile(int round)
        {
            if (this._log == null)
            {
                return;
            }
            this._log.changeLogFile(round);
        }
        public void log(String msg)
        {
            if (this._log != null)
            {
                this._log.writeText(msg);
            }
        }

        #endregion

        /// <summary>
        /// Serial receive handler. It reads all bytes available now and passes them to
        /// processing(). Exceptions are logged and not rethrown, so one bad chunk does not stop the
        /// receive loop.
        /// </summary>
        private void port_DataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                int length0 = sp.BytesToRead;
                if (length0 == 0)
                {
                    return;
                }
                byte[] buf = new byte[length0];
                int length = sp.Read(buf, 0, length0);
                if (length <= 0)
                {
                    return;
                }

                // A short read is logged loudly, but the bytes that did arrive are still
                // processed.
                if (length != length0)
                {
                    _log.writeText("[ERROR][ERROR][ERROR][ERROR][ERROR][ERROR][ERROR][ERROR][ERROR][ERROR]"
                        + length0 + " data, but read only " + length);
                }

                // Naming the receive thread after the port makes log lines from several devices
                // tell apart.
                if (Thread.CurrentThread.Name == null)
                {
                    Thread.CurrentThread.Name = this._portname;
                }

                this.LastTimeRX = DateTime.Now;
                this.processing(buf);

            }
            catch (Exception ex)
            {
                if (this._log != null)
                {
                    this._log.writeError(ex);
                }
                else
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }

        }

        public delegate void CF1MessageHandler(Object sender, ResMessage rm);
        /// <summary>
        /// Handles a DSP trace message. It takes a 3-byte header holding a 14-bit length in bits
        /// 0..13 and a version in bits 22..23, reads that many bytes, and logs and raises the text
        /// only for version 0.
        /// </summary>
        private void log_dsp(ResMessage rm)
        {
            try
            {

                BinaryReader br = new BinaryReader(new MemoryStream(rm.getData()));
                Byte[] dsp_trace_header_buf = br.ReadBytes(3);
                Byte[] tmp_bytes = new byte[4];
                // The 3 header bytes are padded to 4 and read with BitConverter. On a
                // little-endian host, bytes 0x0A,0x00,0x00 give length 10 and version 0, and
                // 0x0A,0x00,0x40 give version 1, which is skipped.
                Array.Copy(dsp_trace_header_buf, tmp_bytes, dsp_trace_header_buf.Length);
                UInt32 dsp_trace_header = BitConverter.ToUInt32(tmp_bytes, 0);
                int length = ((int)dsp_trace_header) & 0x3FFF;  //0011 1111 1111 1111
                UInt32 protocol_version = (dsp_trace_header >> 22) & 0x03;
                Byte[] raw_data = br.ReadBytes(length);
                if (protocol_version != 0)
                {
                    return;
                }
                String logMisStr = System.Text.Encoding.ASCII.GetString(raw_data);
                this._log.write_dsp(logMisStr);
                if (this.onDSPLogEvent != null)
                {
                    this.onDSPLogEvent(this, logMisStr);
                }

            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
            }
        }
        /// <summary>
        /// Core receive path for all transports. It adds bytes to the parser, takes every complete
        /// message, logs and dispatches each one by event type, then hands the whole batch to
        /// AllDataEvent. Returns whether a partial frame remains buffered.
        /// </summary>
        private Boolean processing(Byte[] buf)
        {
            Boolean hasPartial = false;
            this._log.writeRaw(buf);
            rbParser.addBuf(buf);
            List<ResMessage> res_list = rbParser.readNextMsg(ref hasPartial);
            if (res_list.Count == 0)
            {
                return hasPartial;
            }
            foreach (ResMessage rm in res_list)
            {
                String log_line = rm.header + "-" + rm.msg;
                // Text logging is skipped during bulk more-frame transfers and for event types
                // 0x10 and 0x04, which go to their own logs below.
                if (!this._isMoreFrameRunning && rm.event_type != 0x10 && rm.event_type != 0x04)
                {
                    this._log.writeText(log_line);
                    if (this._isLogFixedLogRawData && rm.msg_fixed_log != null)
                    {
                        String fixed_header = rm.header;
                        // For the fixed log, the character at position 7 of the header is replaced
                        // by '0', so the header must be at least 8 characters long.
                        fixed_header = fixed_header.Remove(7, 1);
                        fixed_header = fixed_header.Insert(7, "0");
                        this._log.writeFixedLog(fixed_header + "-" + rm.msg_fixed_log);
                    }
                }

                // This check stands apart from the chain below, so 0x10 messages are written to
                // the DSP log and also passed to onCF1MessageEvent.
                if (rm.event_type == 0x10)
                {
                    this.log_dsp(rm);
                }

                if (rm.event_type == 0x02)
                {

                    // A power-off log line marks the device unregistered and off, reports it, and
                    // adds a synthetic USER_MMI_FSM_STATE_POWER_OFF state so listeners see the
                    // same state as from a real state event.
                    if (rm.msg.Equals("SET_PWR_OFF") || rm.msg.Equals("SetPwrOff"))
                    {
                        this._is_reg_MMI = false;
                        this._isPowerON = false;
                        this.reportMsg("PowerOffState");
                        lock (this._listLastState)
                        {
                            this._log.log("USER_MMI_FSM_STATE_POWER_OFF_from_log_SET_PWR_OFF");
                            ResMessage rm2 = new ResMessage();
                            rm2.state = MMI_P2P_STATE.USER_MMI_FSM_STATE_POWER_OFF;
                            this._listLastState.Add(rm2);
                            if (this.MMIStateEvent != null)
                            {
                                this.MMIStateEvent(this, rm2);
                            }
                        }
                    }
                    else
                    {

                        // This log line starts a background thread for registration, nvdsw and
                        // DSP-log automation, but only if at least one of those options is on.
                        if (rm.msg.StartsWith("File_System_Table_Get_FILE(1)"))
                        {

                            if (_isAutoRegMMI || _isAutoWriteTracerNvdsw || _isAutoEnableDSPLog)
                            {
                                Thread tr = new Thread(registerMMIing);
                                tr.Priority = ThreadPriority.Highest;
                                tr.Start();
                            }
                        }
                    }

                    // The nvdsw write starts at most once per open, on the first log event seen,
                    // because the done flag is set before the thread starts.
                    if (this._isAutoWriteTracerNvdsw && !_isWriteTracerNvdswDone)
                    {
                        _isWriteTracerNvdswDone = true;
                        Thread tr = new Thread(writeNVDSing);
                        tr.Start();
                    }
                }
                else if (rm.event_type == 0x04)
                {
                    this._log.writeHCIRaw(rm.raw_data);
                }

                else if (rm.event_type == 0x07)
                {//Event-ID = 0x07
                    // Any state event means the device is powered. A later power-off state in the
                    // same message clears the flag again below.
                    this._isPowerON = true;
                    lock (this._listLastState)
                    {
                        this._listLastState.Add(rm);
                    }
                    // Plain command responses are recorded in the state list but not raised as
                    // state changes.
                    if (rm.state != MMI_P2P_STATE.MMI_CMD_RESPONSE)
                    {
                        if (this.MMIStateEvent != null)
                        {
                            this.MMIStateEvent(this, rm);
                        }
                    }
                    if (rm.state == MMI_P2P_STATE.TR_MMI_STATE_POWER_OFF
                        || rm.state == MMI_P2P_STATE.USER_MMI_FSM_STATE_POWER_OFF)
                    {
                        this._is_reg_MMI = false;
                        this._isPowerON = false;
                        this.reportMsg("PowerOffState");
                    }
                    Console.WriteLine("<-" + BitConverter.ToString(rm.raw_data) + "[" + rm.state + "]");
                }
                else if (rm.event_type == 0x0C)
                {
                    if (onTouchLiveReport != null)
                    {
                        this.onTouchLiveReport(this, rm);
                    }
                }
                else if (rm.event_type == 0x10)
                {
                    if (onCF1MessageEvent != null)
                    {
                        this.onCF1MessageEvent(this, rm);
                    }
                }
                else if (rm.event_type == 0x0E)
                {
                    if (onHIDScanResult != null)
                    {
                        // Scan results are decoded only when someone listens, and results that
                        // fail to decode are dropped.
                        T_GAP_INQUIRY_RESULT_INFO tgiri = T_GAP_INQUIRY_RESULT_INFO.read(rm.getData());
                        if (tgiri != null)
                        {
                            this._log.log("T_GAP_INQUIRY_RESULT_INFO=" + tgiri);
                            onHIDScanResult(this, tgiri);
                        }
                    }
                }


                else if (rm.event_type == 0x0B)
                {
                    try
                    {
                        // Only messages whose first data byte has bit 0x40 set count as
                        // notifications. A message without data throws, which is caught and
                        // logged.
                        if ((rm.getData()[0] & 0x40) > 0)
                        {
                            if (this.onHAMessageNotify != null)
                            {
                                this.onHAMessageNotify(this, rm);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.writeError(ex);
                    }
                }
                // Log event lines (type 0x02) are kept out of the capture, so it holds only
                // command traffic and other events.
                if (this._islogTxRx && rm.event_type != 0x02)
                {
                    lock (_listTxRx) this._listTxRx.Add("<< " + BitConverter.ToString(rm.raw_data).Replace("-", " "));
                }
            }

            if (AllDataEvent != null)
            {
                AllDataEvent(this, res_list);
            }
            return hasPartial;
        }



        /// <summary>
        /// Background attempt at the nvdsw tracer write, only in low-power mode: up to 10 tries 50
        /// ms apart, reporting the successful try as "nvdsw_2204_n" through MMIStateEvent.
        /// </summary>
        private void writeNVDSing()
        {
            try
            {
                if (!this._isEnableLowPowerMode)
                {
                    return;
                }
                this._log.log("writeNVDSing_rightnow...");
                for (int i = 0; i < 10; i++)
                {

                    if (!this.write_tracer_nvdsw())
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    else
                    {
                        this._log.log("writeNVDSing_OK_" + i);
                        this.reportMsg("nvdsw_2204_" + (i + 1));
                        Console.WriteLine("writeNVDSing_OK_" + i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (this._log != null)
                {
                    this._log.writeError(ex);
                }
            }
        }

        /// <summary>
        /// Background automation started by the file-system log line. It registers MMI and then
        /// writes nvdsw, each enabled separately and tried up to 10 times 50 ms apart. Success is
        /// reported with the try number.
        /// </summary>
        private void registerMMIing()
        {
            try
            {
                Int32 retry_count = 10;
                if (_isAutoRegMMI)
                {
                    for (int i = 0; i < retry_count; i++)
                    {
                        if (!registerMMI(true, 1000))
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        else
                        {
                            this._log.log("registerOK");
                            this._is_reg_MMI = true;
                            this.reportMsg("REG_MMI_OK_" + (i + 1));

                            break;
                        }
                    }
                }
                if (_isAutoWriteTracerNvdsw)
                {
                    for (int i = 0; i < retry_count; i++)
                    {
                        if (!write_tracer_nvdsw())
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        else
                        {
                            _isWriteTracerNvdswDone = true;
                            this.reportMsg("REG_MMI_OK_" + (i + 1) + "n");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (this._log != null)
                {
                    this._log.writeError(ex);
                }
            }
        }
        /// <summary>
        /// Sends a status text to MMIStateEvent as a message with only display_msg set. Nothing
        /// happens without a subscriber.
        /// </summary>
        private void reportMsg(String msg)
        {
            if (this.MMIStateEvent == null)
            {
                return;
            }
            ResMessage rm = new ResMessage();
            rm.display_msg = msg;
            this.MMIStateEvent(this, rm);
        }

        /// <summary>
        /// Tears down every transport: caches and the static timeout are reset, the stream listener
        /// is stopped, the Bluetooth client closed, and the serial port closed on a helper thread.
        /// The caller waits at most 1 second for that helper, so a hanging Close cannot block it.
        /// </summary>
        public void close(Boolean is_close_log = false)
        {
            this.clearCacheData();
            ResReadInfo.DefaultTimeout = -1;
            try
            {
                // Clearing the flag and the thread reference makes the listener loop end after its
                // current Read.
                if (this._isNetworkStreamRunning)
                {
                    this._isNetworkStreamRunning = false;
                }
                if (this._threadNetworkStream != null)
                {
                    this._threadNetworkStream.Interrupt();
                    this._threadNetworkStream = null;
                }
                this._network_stream = null;
            }
            catch (Exception)
            {
            }

            try
            {
                if (this._bc != null)
                {
                    this._bc.Close();
                }
                this._bc = null;
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
            }
            // With no serial port, teardown ends here and the log stays open whatever is_close_log
            // says.
            if (this._port == null)
            {
                return;
            }
            {
                DateTime t1 = DateTime.Now;
                Thread th2 = new Thread(delegate ()
                    {
                        closing(is_close_log);
                    });
                th2.Start();
                th2.Join(1000);
                Console.WriteLine("[" + this._portname + "] time=" + DateTime.Now.Subtract(t1).TotalSeconds);
                // A port still set after the wait means the closing thread has not finished, and
                // it keeps running in the background.
                if (this._port != null)
                {
                    Console.WriteLine("close_port_timeout_port.IsOpen=" + this._port.IsOpen);
                }
            }
        }


        /// <summary>
        /// Runs on the helper thread started by close(): detaches the receive handler, closes the
        /// port and, on request, closes and drops the log.
        /// </summary>
        private void closing(Boolean is_close_log)
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler attached in open().
            this._port.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);
            Console.WriteLine("[" + this._portname + "] closing serial port");
            this._log.log("[" + this._portname + "] closing serial port");
            this._port.Close();
            this._port = null;
            Console.WriteLine("[" + this._portname + "] closed serial port");
            this._log.log("[" + this._portname + "] closed serial port");
            if (is_close_log)
            {
                if (this._log != null)
                {
                    this._log.closeLogFile();
                }
                this._log = null;
            }
        }


        /// <summary>
        /// Synchronized so that the background threads and isReady cannot send the tracer command
        /// at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean write_tracer_nvdsw()
        {
            if (this._isEnableLowPowerMode)
            {
                return this.write_tracer("tracer nvdsw 2 5 0 4 1 0 0", 3000);
            }
            return true;
        }

        /// <summary>
        /// Single send path for every command. It consumes a pending abort, numbers 'P','A' frames,
        /// records frames during OTA reply counting, sends on the transport chosen by _bleMode, and
        /// logs. Returns true unless an exception is thrown.
        /// </summary>
        public Boolean write(byte[] command, String cmd_name = "", Boolean is_log = true)
        {
            // The abort is consumed here, so only this one write throws.
            if (_isAbort)
            {
                _isAbort = false;
                throw new AW_Abort_Exception("Abort");
            }
            try
            {
                if (command.Length >= 5)
                {
                    // Only frames with 'P','A' and a zero sequence byte are numbered. Frames that
                    // already carry a nonzero byte, such as the DSP frames, keep it.
                    if (command[0] == 0x50 && command[1] == 0x41 && command[3] == 0x00)
                    {
                        byte transmission = this._transmission;

                        transmission++;
                        // The counter runs 1..0x7F and then wraps to 0: after 0x7F the next frame
                        // gets 0x00.
                        if (transmission >= 0x80)
                        {
                            transmission = 0x00;
                        }
                        this._transmission = transmission;
                        command[3] = transmission;
                    }
                }
                // During pipelined loading every sent frame is listed, and loadMore_imp treats any
                // frame still listed at the end as unacknowledged.
                if (this.rbParser.IsCountResponseOTA)
                {
                    lock (this.rbParser._listFrameTrx)
                    {
                        this.rbParser._listFrameTrx.Add(command);
                        if (HAS_LOG_MORE_FRAME && command.Length >= 10)
                        {
                            _log.log("add_trx=0x" + command[3].ToString("X").PadLeft(2, '0'));
                        }
                    }
                }


                // With no matching transport, for example serial mode with the port closed,
                // nothing is sent and the method still returns true.
                if (this._bleMode == BLEMode.HID)
                {
                    this._hid.write_aw_command(command, cmd_name);
                }
                else if (this._bleMode == BLEMode.NETWORK_STREAM)
                {
                    if (this._network_stream != null)
                    {
                        this._network_stream.Write(command, 0, command.Length);
                    }
                }
                else if (this._port != null)
                {
                    this._port.Write(command, 0, command.Length);
                }
                if (is_log)
                {
                    if (this._log != null)
                    {
                        this._log.writeText(BitConverter.ToString(command) + " [CMD_SENT]" + cmd_name);
                    }
                }

                // A blank line separates each command from the replies of the one before it in the
                // capture.
                if (this._islogTxRx)
                {
                    lock (_listTxRx)
                    {
                        if (this._listTxRx.Count > 0)
                        {
                            this._listTxRx.Add("");
                        }
                        this._listTxRx.Add(">> " + BitConverter.ToString(command).Replace("-", " "));
                    }
                }
            }
            catch (TimeoutException ex1)
            {
                throw ex1;
            }

            return true;
        }

        /// <summary>
        /// Makes sure MMI commands can go out. Without auto-registration, or in any HID or stream
        /// mode, it returns true at once. Otherwise the serial port must be open and MMI
        /// registered, and registration is attempted if needed.
        /// </summary>
        public Boolean isReady()
        {
            if (!this._isAutoRegMMI)
            {
                return true;
            }
            if (this._bleMode != BLEMode.NONE)
            {
                return true;
            }
            if (this._port == null || !this._port.IsOpen)
            {
                Console.WriteLine("port NOT open=" + this._portname);
                if (this._autoTestCmdMsg != null)
                {
                    this._autoTestCmdMsg.appendMsgCmd(this._portname, "port NOT open", "", DateTime.Now, "");
                }
                return false;
            }
            if (!this._is_reg_MMI)
            {
                if (!this.registerMMI(true, 2000))
                {
                    Console.WriteLine("device 1 register FAIL");
                    if (this._autoTestCmdMsg != null)
                    {
                        this._autoTestCmdMsg.appendMsgCmd(this._portname, "register MMI FAIL", "", DateTime.Now, "");
                    }
                    return false;
                }
                this._is_reg_MMI = true;
                this.reportMsg("registerMMI_OK");
                // After a new registration the optional nvdsw write waits 1 second first.
                if (this._isAutoWriteTracerNvdsw)
                {
                    Thread.Sleep(1000);
                    this.write_tracer_nvdsw();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads volume indexes with MMI command 0x42. A 16-byte reply gives byte 15 for SCO and
        /// byte 14 otherwise. Anything else returns 7.
        /// </summary>
        public Byte get_MMI_CUR_VOL_IDX(Boolean isSCO)
        {
            ResReadInfo rri_mmi = this.get_MMI_result(0x42);
            if (rri_mmi.IS_OK && rri_mmi.result.Length == 16)
            {
                if (isSCO)
                {
                    return rri_mmi.result[15];
                }
                return rri_mmi.result[14];
            }
            return 7;
        }

        /// <summary>
        /// Sends an MMI command and returns its matcher, which needs 0x80 at offset 10 and 0x00 at
        /// offset 13. When the device is not ready the matcher comes back without a command being
        /// sent.
        /// </summary>
        public ResReadInfo get_MMI_result(Byte mmi_cmd)
        {
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x07, 0x80, 0x00 };
            rbParser.addRRI(rri_mmi);
            if (!this.isReady())
            {
                return rri_mmi;
            }
            String cmd_name = MMI_Commands.getCmdName(mmi_cmd);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x08, 0x00, mmi_cmd };
            this.write(comand, "[" + cmd_name + "]");
            DateTime send_time = DateTime.Now;
            rri_mmi.isMMICmdOK(3000);
            if (this._autoTestCmdMsg != null)
            {
                String result_text = BitConverter.ToString(rri_mmi.result);
                this._autoTestCmdMsg.appendMsgCmd(this._portname, MMI_Commands.getCmdName(mmi_cmd), rri_mmi.IS_OK ? "OK" : "NG", send_time, result_text);
            }
            return rri_mmi;
        }

        /// <summary>
        /// Sends data over the customer channel and returns the reply data, or an empty array when
        /// the reply has none. A well-formed 0xB1 packet waits for a reply echoing 0xB1 at offset
        /// 10, and other data takes any 'P','I',0x08 frame.
        /// </summary>
        public byte[] send_Customer_Data_Channel(Byte[] data, int timeout = 3000)
        {
            Boolean is_b1_packet = false;
            if (data != null && data.Length >= 3)
            {
                // A packet counts as 0xB1 when its third byte plus 3 equals its length. Example:
                // B1 07 02 AA BB has length 5 = 2 + 3.
                int expect_length = data[2] + 3;
                int data_length = data.Length;
                if (data[0] == 0xB1 && expect_length == data_length)
                {
                    is_b1_packet = true;
                }
            }
            ResReadInfo rri_customer = new ResReadInfo();
            if (is_b1_packet)
            {
                rri_customer.match_seq = new int[] { 0, 1, 2, 10 };
                rri_customer.match_data = new Byte[] { (byte)'P', (byte)'I', 0x08, 0xB1 };
            }
            else
            {
                rri_customer.match_seq = new int[] { 0, 1, 2 };
                rri_customer.match_data = new Byte[] { (byte)'P', (byte)'I', 0x08 };
            }
            rbParser.addRRI(rri_customer);
            List<byte> listBuf = new List<byte>();
            // Here the length byte is simply the data length. The frame is numbered by write()
            // like the others.
            listBuf.AddRange(new byte[] { (byte)'P', (byte)'A', 0x08, 0x00, (byte)data.Length });
            listBuf.AddRange(data);
            this.write(listBuf.ToArray(), "customer_data_command");
            if (!rri_customer.isOK(timeout))
            {
                throw new Exception("No response");
            }
            byte[] reply = rri_customer.getData();
            if (reply != null)
            {
                return reply;
            }
            return new byte[0];
        }

        /// <summary>
        /// Performs tool-defined commands as serial line pulses or levels and sends no frame. F1/F3
        /// pulse RTS high and F2/F4 pulse DTR high. F5/F6 pulse RTS/DTR low. F7/F9 set RTS
        /// high/low, and F8/FA set DTR high/low. Needs an open serial port.
        /// </summary>
        public void send_MMI_command_tool_define(Byte mmi_cmd, Byte[] param = null)
        {
            String cmd_name = MMI_Commands.getCmdName(mmi_cmd);
            DateTime send_time = DateTime.Now;
            if (mmi_cmd == 0xF1 || mmi_cmd == 0xF3)
            {
                this._port.RtsEnable = true;
                this._log.log("[" + cmd_name + "][RTS_PULL_HIGH]");
                Thread.Sleep(RTS_ENABLE_TIME);
                this._port.RtsEnable = false;
                this._log.log("[" + cmd_name + "][RTS_PULL_LOW] duration=" + RTS_ENABLE_TIME);
            }
            else if (mmi_cmd == 0xF2 || mmi_cmd == 0xF4)
            {
                this._port.DtrEnable = true;
                this._log.log("[" + cmd_name + "][DTR_PULL_HIGH]");
                Thread.Sleep(DTR_ENABLE_TIME);
                this._port.DtrEnable = false;
                this._log.log("[" + cmd_name + "][DTR_PULL_LOW] duration=" + DTR_ENABLE_TIME);
            }
            // This second chain is separate from the first, but no code matches both, so at most
            // one line change happens per call.
            if (mmi_cmd == 0xF5)
            {
                this._port.RtsEnable = false;
                this._log.log("[" + cmd_name + "][RTS_PULL_LOW]");
                Thread.Sleep(RTS_ENABLE_TIME);
                this._port.RtsEnable = true;
                this._log.log("[" + cmd_name + "][RTS_PULL_HIGH] duration=" + RTS_ENABLE_TIME);
            }
            else if (mmi_cmd == 0xF6)
            {
                this._port.DtrEnable = false;
                this._log.log("[" + cmd_name + "][DTR_PULL_LOW]");
                Thread.Sleep(DTR_ENABLE_TIME);
                this._port.DtrEnable = true;
                this._log.log("[" + cmd_name + "][DTR_PULL_HIGH] duration=" + DTR_ENABLE_TIME);
            }
            else if (mmi_cmd == 0xF7)
            {
                this._port.RtsEnable = true;
                this._log.log("[" + cmd_name + "][RTS_PULL_HIGH]");
            }
            else if (mmi_cmd == 0xF9)
            {
                this._port.RtsEnable = false;
                this._log.log("[" + cmd_name + "][RTS_PULL_LOW]");
            }
            else if (mmi_cmd == 0xF8)
            {
                this._port.DtrEnable = true;
                this._log.log("[" + cmd_name + "][DTR_PULL_HIGH]");
            }
            else if (mmi_cmd == 0xFA)
            {
                this._port.DtrEnable = false;
                this._log.log("[" + cmd_name + "][DTR_PULL_LOW]");
            }
            // Every tool command is recorded as OK, since there is no reply to check.
            if (this._autoTestCmdMsg != null)
            {
                this._autoTestCmdMsg.appendMsgCmd(this._portname, cmd_name, "OK", send_time, "");
            }
        }

        /// <summary>
        /// Sends a touch command with optional parameters and returns the matched reply. It throws
        /// unless a successful touch reply arrives in 2000 ms.
        /// </summary>
        public ResReadInfo send_TOUCH_command(Byte cmd_id, Byte[] param = null)
        {
            ResReadInfo rri_touch = rbParser.addRRI_TOUCH(cmd_id);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x0C, 0x00, 0x00, cmd_id };
            if (param != null && param.Length != 0)
            {
                List<byte> listBuf = new List<byte>();
                listBuf.AddRange(comand);
                listBuf.AddRange(param);
                comand = listBuf.ToArray();
            }
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[TOUCH_command] 0x" + cmd_id.ToString("X"));
            if (!rri_touch.isTouchCmdOK(2000))
            {
                throw new Exception("Touch command no response or response error");
            }
            return rri_touch;
        }

        /// <summary>
        /// Sends a 16-bit command id with optional parameters and waits for the standard MMI
        /// acknowledgement: 'P','I',0x01, 0x07 at offset 10 and 0x00 at offset 13.
        /// </summary>
        public void send_MMI_user_command(String cmd_name, UInt16 cmd_id, params Byte[] parameter)
        {
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.AddRange(BitConverter.GetBytes(cmd_id));
            if (parameter != null)
            {
                listBuf.AddRange(parameter);
            }
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(3000))
            {
                throw new Exception("no_response : " + cmd_name);
            }
        }

        /// <summary>
        /// Sets up head tracking with module byte 0x40, sub-command 0x00, a 0x01 byte, address,
        /// length, range and bandwidth, then waits for the MMI acknowledgement.
        /// </summary>
        public void send_GS_Headtrack_init(uint addr, uint len, Byte range_sel, Byte bw_sel)
        {
            String cmd_name = "GS_Headtrack_init";
            ResReadInfo rri_mmi = rbParser.addRRI_MMI();
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x40, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x00);
            listBuf.Add(0x01);
            listBuf.AddRange(BitConverter.GetBytes(addr));
            listBuf.AddRange(BitConverter.GetBytes(len));
            listBuf.Add(range_sel);
            listBuf.Add(bw_sel);
            comand = listBuf.ToArray();
            // 7 header bytes plus 2, 4, 4 and 2 payload bytes make 19 bytes, so the length byte is
            // 14.
            comand[4] = Convert.ToByte(comand.Length - 5);
            this._log.log("addr=0x" + addr.ToString("X").PadLeft(8, '0'));
            this._log.log("len_=0x" + len.ToString("X").PadLeft(8, '0'));
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(3000))
            {
                throw new Exception("no_response : " + cmd_name);
            }
        }

        /// <summary>
        /// Starts a recording and then waits up to record_time for the completion event (0x60 at
        /// offset 10). A status byte at offset 11 that is not zero is a failure.
        /// </summary>
        public void send_GS_Headtrack_start_record(int record_time, int timeout = 3000)
        {
            String cmd_name = "GS_Headtrack_start";
            ResReadInfo rri_mmi = rbParser.addRRI_MMI();
            ResReadInfo rri_event = new ResReadInfo();
            rri_event.match_seq = new int[] { 0, 1, 2, 10 };
            rri_event.match_data = new Byte[] { (byte)'P', (byte)'I', 0x07, 0x60 };
            rbParser.addRRI(rri_event);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x40, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x01);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(timeout))
            {
                throw new Exception("no_response : " + cmd_name);
            }
            if (!rri_event.IS_OK)
            {
                lock (rri_event)
                {
                    if (!rri_event.IS_OK)
                    {
                        Monitor.Wait(rri_event, record_time);
                    }
                }
            }
            if (!rri_event.IS_OK)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result.Length < 12)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result[11] != 0x00)
            {
                throw new Exception("reply_fail : " + cmd_name);
            }
        }

        /// <summary>
        /// Requests one register by offset. After the acknowledgement it waits for event 0x61 and
        /// returns its byte at offset 11.
        /// </summary>
        public Byte send_GS_Headtrack_get_register(Byte offset, int timeout = 3000)
        {
            String cmd_name = "GS_Headtrack_start_get_register";
            ResReadInfo rri_mmi = rbParser.addRRI_MMI();
            ResReadInfo rri_event = new ResReadInfo();
            rri_event.match_seq = new int[] { 0, 1, 2, 10 };
            rri_event.match_data = new Byte[] { (byte)'P', (byte)'I', 0x07, 0x61 };
            rbParser.addRRI(rri_event);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x40, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x02);
            listBuf.Add(offset);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(timeout))
            {
                throw new Exception("no_response : " + cmd_name);
            }
            if (rri_mmi.result == null || rri_mmi.result.Length < 15)
            {
                throw new Exception("response_error : " + cmd_name);
            }
            if (!rri_event.IS_OK)
            {
                lock (rri_event)
                {
                    if (!rri_event.IS_OK)
                    {
                        Monitor.Wait(rri_event, timeout);
                    }
                }
            }
            if (!rri_event.IS_OK)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result.Length < 12)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            return rri_event.result[11];
        }

        /// <summary>
        /// Sets up the VAD (module 0x20) or D25 (module 0x30) capture with an address and a length.
        /// D25 frames carry one extra 0x01 byte, so VAD has length byte 12 and D25 has 13.
        /// </summary>
        public void send_VAD_init(Boolean is_vad, uint addr, uint len)
        {
            String cmd_name = is_vad ? "VAD_init" : "D25_init";
            Byte module_id = is_vad ? (byte)0x20 : (byte)0x30;
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, module_id, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x00);
            if (!is_vad)
            {
                listBuf.Add(0x01);
            }
            listBuf.Add(0x01);
            listBuf.AddRange(BitConverter.GetBytes(addr));
            listBuf.AddRange(BitConverter.GetBytes(len));
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(3000))
            {
                throw new Exception("no_response : " + cmd_name);
            }
        }

        /// <summary>
        /// Sends the axis byte after sub-command 0x02 of module 0x20.
        /// </summary>
        public void send_VAD_set_axis(Byte axis)
        {
            String cmd_name = "VAD_set_axis";
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x20, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x02);
            listBuf.Add(axis);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(3000))
            {
                throw new Exception("no_response : " + cmd_name);
            }
        }

        /// <summary>
        /// Starts a VAD or D25 recording and waits up to record_time for a completion event matched
        /// by 'P','I',0x07 and 0x00 at offset 11.
        /// </summary>
        public void send_VAD_start_record(Boolean is_vad, int record_time, int timeout = 3000)
        {
            String cmd_name = is_vad ? "VAD_start" : "D25_start";
            Byte module_id = is_vad ? (byte)0x20 : (byte)0x30;
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            ResReadInfo rri_event = new ResReadInfo();
            rri_event.match_seq = new int[] { 0, 1, 2, 11 };
            rri_event.match_data = new Byte[] { (byte)'P', (byte)'I', 0x07, 0x00 };
            rbParser.addRRI(rri_event);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, module_id, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x01);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(timeout))
            {
                throw new Exception("no_response : " + cmd_name);
            }
            if (!rri_event.IS_OK)
            {
                lock (rri_event)
                {
                    if (!rri_event.IS_OK)
                    {
                        Monitor.Wait(rri_event, record_time);
                    }
                }
            }
            if (!rri_event.IS_OK)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result.Length < 12)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result[11] != 0x00)
            {
                throw new Exception("reply_fail : " + cmd_name);
            }
        }

        /// <summary>
        /// Asks module 0x30 for the parameters of module_id and returns the first 'P','I',0x07
        /// event's bytes from offset 11 onward.
        /// </summary>
        public byte[] send_D25_get_tpy_parameters(Byte module_id, int timeout = 3000)
        {
            String cmd_name = "get_tpy_parameters";
            Byte d25_id = 0x30;
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            ResReadInfo rri_event = new ResReadInfo();
            rri_event.match_seq = new int[] { 0, 1, 2 };
            rri_event.match_data = new Byte[] { (byte)'P', (byte)'I', 0x07 };
            rbParser.addRRI(rri_event);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, d25_id, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x03);
            listBuf.Add(module_id);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(timeout))
            {
                throw new Exception("no_response : " + cmd_name);
            }
            if (!rri_event.IS_OK)
            {
                lock (rri_event)
                {
                    if (!rri_event.IS_OK)
                    {
                        Monitor.Wait(rri_event, timeout);
                    }
                }
            }
            if (!rri_event.IS_OK)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            if (rri_event.result.Length < 12)
            {
                throw new Exception("no_reply_event : " + cmd_name);
            }
            byte[] ret = new byte[rri_event.result.Length - 11];
            Array.Copy(rri_event.result, 11, ret, 0, ret.Length);
            return ret;
        }

        /// <summary>
        /// Writes exactly 32 parameter bytes for one module and waits for the MMI acknowledgement.
        /// </summary>
        public void send_D25_set_tpy_parameters(Byte module_id, Byte[] parameters, int timeout = 3000)
        {
            if (parameters == null || parameters.Length != 32)
            {
                throw new Exception("parameters must be 32 bytes");
            }
            String cmd_name = "set_tpy_parameters";
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x30, 0x00 };
            List<byte> listBuf = new List<byte>();
            listBuf.AddRange(comand);
            listBuf.Add(0x02);
            listBuf.Add(module_id);
            listBuf.AddRange(parameters);
            comand = listBuf.ToArray();
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, "[" + cmd_name + "]");
            if (!rri_mmi.isMMICmdOK(timeout))
            {
                throw new Exception("no_response : " + cmd_name);
            }
        }

        /// <summary>
        /// Fixes the timeout at 3000 ms.
        /// </summary>
        public Boolean send_MMI_command(Byte mmi_cmd, Byte[] param)
        {
            return this.send_MMI_command(mmi_cmd, param, 3000);
        }

        /// <summary>
        /// Sends an MMI command and returns true when the acknowledgement arrived with status 0 at
        /// offset 14. Tool-defined commands never reach the device, and volume step commands are
        /// rewritten into absolute volume settings first.
        /// </summary>
        public Boolean send_MMI_command(Byte mmi_cmd, Byte[] param = null, int timeout = 3000)
        {
            // In 279 mode every command from 0xF1 up goes to the tool handler, including
            // 0xFB..0xFE.
            if (this._is_279_mmmi_cmd)
            {
                if (mmi_cmd >= 0xF1)
                {
                    this.send_MMI_command_tool_define(mmi_cmd, param);
                    return true;
                }
            }
            else
            {
                // 0xFB/0xFC step the volume read with isSCO false up or down and send it with
                // command 0x30. 0xFD/0xFE do the same with isSCO true and command 0x31.
                if (mmi_cmd == 0xFB)
                {
                    Byte vol_idx = this.get_MMI_CUR_VOL_IDX(false);
                    vol_idx++;
                    // The index is clamped to 0..15. Example: 14 becomes 15, and 15 stays 15.
                    if (vol_idx >= 15)
                    {
                        vol_idx = 15;
                    }
                    mmi_cmd = 0x30;
                    param = new Byte[] { vol_idx, 0x01 };
                }
                else if (mmi_cmd == 0xFC)
                {
                    Byte vol_idx = this.get_MMI_CUR_VOL_IDX(false);
                    if (vol_idx > 0)
                    {
                        vol_idx--;
                    }
                    mmi_cmd = 0x30;
                    param = new Byte[] { vol_idx, 0x01 };
                }
                else if (mmi_cmd == 0xFD)
                {
                    Byte vol_idx = this.get_MMI_CUR_VOL_IDX(true);
                    vol_idx++;
                    if (vol_idx >= 15)
                    {
                        vol_idx = 15;
                    }
                    mmi_cmd = 0x31;
                    param = new Byte[] { vol_idx, 0x01 };
                }
                else if (mmi_cmd == 0xFE)
                {
                    Byte vol_idx = this.get_MMI_CUR_VOL_IDX(true);
                    if (vol_idx > 0)
                    {
                        vol_idx--;
                    }
                    mmi_cmd = 0x31;
                    param = new Byte[] { vol_idx, 0x01 };
                }
                // The remaining codes from 0xF1 up that were not rewritten go to the tool handler.
                if (mmi_cmd >= 0xF1)
                {
                    this.send_MMI_command_tool_define(mmi_cmd, param);
                    return true;
                }
            }
            if (!this.isReady())
            {
                return false;
            }
            String cmd_name = MMI_Commands.getCmdName(mmi_cmd);
            ResReadInfo rri_mmi = new ResReadInfo();
            rri_mmi.match_seq = new int[] { 0, 1, 2, 10, 13 };
            rri_mmi.match_data = new Byte[] { (byte)'P', (byte)'I', 0x01, 0x07, 0x00 };
            rbParser.addRRI(rri_mmi);
            // Old states are dropped before sending, so the list holds only states that came after
            // this command.
            lock (this._listLastState)
            {
                this._listLastState.Clear();
            }
            Byte[] comand = new Byte[] { (byte)'P', (byte)'A', 0x07, 0x00, 0x03, 0x08, 0x00, mmi_cmd };
            if (param != null && param.Length != 0)
            {
                List<byte> listBuf = new List<byte>();
                listBuf.AddRange(comand);
                listBuf.AddRange(param);
                comand = listBuf.ToArray();
            }
            comand[4] = Convert.ToByte(comand.Length - 5);
            this.write(comand, " [CMD_SENT][" + cmd_name + "]");
            DateTime send_time = DateTime.Now;
            String sent_line = BitConverter.ToString(comand) + " [CMD_SENT][" + cmd_name + "]";
            Console.WriteLine("->" + sent_line);
            // The sent line is also published through AllDataEvent, so listeners see commands and
            // replies in one stream.
            if (this.AllDataEvent != null)
            {
                ResMessage rm = new ResMessage();
                rm.msg = sent_line;
                List<ResMessage> listSent = new List<ResMessage>();
                listSent.Add(rm);
                this.AllDataEvent(this, listSent);
            }
            if (!rri_mmi.IS_OK)
            {
                lock (rri_mmi)
                {
                    if (!rri_mmi.IS_OK)
                    {
                        Monitor.Wait(rri_mmi, timeout);
                    }
                }
            }
            if (this._autoTestCmdMsg != null)
            {
                this._autoTestCmdMsg.appendMsgCmd(this._portname, cmd_name, rri_mmi.IS_OK ? "OK" : "NG", send_time, "");
            }
            if (mmi_cmd == 0x41 || mmi_cmd == 0x71)
            {
                Console.WriteLine("<-" + BitConverter.ToString(rri_mmi.result) + "[GET_STATE]");
            }
            else
            {
                Console.WriteLine("<-" + BitConverter.ToString(rri_mmi.result) + "[RESULT]");
            }
            // All three must hold: a reply long enough to have offset 14, status 0 there, and a
            // matched reply.
            return rri_mmi.result.Length >= 15 && rri_mmi.result[14] == 0x00 && rri_mmi.IS_OK;
        }

        /// <summary>
        /// Registers (1) or unregisters (0) MMI reporting with debug command 0xFD and records the
        /// outcome in _hasRegisteredMMI.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean registerMMI(Boolean isON, int timeout = 2000)
        {
            Byte[] reg_on = new Byte[] { (byte)'P', (byte)'A', 0x03, 0x00, 0x02, 0xFD, 0x01 };
            Byte[] reg_off = new Byte[] { (byte)'P', (byte)'A', 0x03, 0x00, 0x02, 0xFD, 0x00 };
            Byte[] comand = isON ? reg_on : reg_off;
            String cmd_name = isON ? "RegisterMMI" : "UnRegisterMMI";
            ResReadInfo rri_debug = rbParser.addRRI(0x03);
            DateTime send_time = DateTime.Now;
            this.write(comand, "[" + cmd_name + "]");
            rri_debug.isCT03DebugOK(0xFD, timeout);
            if (this._autoTestCmdMsg != null)
            {
                this._autoTestCmdMsg.appendMsgCmd(this._portname, cmd_name, rri_debug.IS_OK ? "OK" : "NG", send_time, "");
            }
            this._hasRegisteredMMI = rri_debug.IS_OK;
            return rri_debug.IS_OK;
        }

        public delegate void AllDataEventHandler(Object sender, List<ResMessage> list);
        /// <summary>
        /// Chooses the transport write() uses and the tuning applied. NONE means the serial port.
        /// </summary>
        public enum BLEMode
        {
            NONE = 0,
            BLE112 = 1,
            BLE267 = 2,
            HID = 3,
            NETWORK_STREAM = 4,
        }
        public delegate void DSPLogMessageHandler(Object sender, String msg);
        public delegate void HAMessageHandler(Object sender, ResMessage rm);
        public delegate void HIDScanResultHandler(Object sender, T_GAP_INQUIRY_RESULT_INFO rm);
        public delegate void MMIStateEventHandler(Object sender, ResMessage rm);
        public delegate void TouchLiveReportHandler(Object sender, ResMessage rm);
    }
}
