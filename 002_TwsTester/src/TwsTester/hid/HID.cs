/*
 * Opens a Windows HID device by path and exchanges vendor-specific reports with it, framed
 * according to the VendorType stored before connecting. Opening reads the report lengths from the
 * HID capabilities, wraps the handle in an overlapped FileStream, and starts an asynchronous read
 * loop (BeginAsyncRead and ReadCompleted) that decodes incoming reports by type and raises
 * onDataNotification. Writes split payloads into report-sized frames, and the ystech path reads a
 * status report back with HidD_GetInputReport. For RTK, a background thread polls feature reports,
 * and an RTK_HID_ACK object pulsed by ReadCompleted lets senders wait for the acknowledgement.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace TwsTester.hid
{
    /// <summary>
    /// Holds one device connection at a time: the path, handle, stream and report lengths are
    /// fields that each connect overwrites and close resets.
    /// </summary>
    public class HID
    {
        /// <summary>
        /// Selects the framing used by writes and by ReadCompleted. VendorType.none means the type
        /// is still unknown, and connect(string, VendorType) then asks HID_LIST to detect it.
        /// connecting() opens only AWTXh, RTK, AWTXm, AWTX_enduro and AWTXhm, and throws
        /// not_support_type for any other value.
        /// </summary>
        public enum VendorType
        {
            AWTXh = 0,
            RTK = 1,
            FT260 = 2,
            AWTXm = 3,
            AWTX_enduro = 4,
            AWTXhm = 5,
            none = 6,
        }
        LogBinMsg _log = LogBinMsg.getLog();
        /// <summary>
        /// Decides the framing in every write and decode path. It must be set before connecting()
        /// runs; connect_rtk changes it to RTK and tryConnect_AWTXh changes it to AWTXh.
        /// </summary>
        private VendorType _vendorType = VendorType.none;
        private UInt16 _vid;
        private UInt16 _pid;
        /// <summary>
        /// Assigned in this class only by connect(vid, pid, vt), from HID_LIST.isDrataTro. When it
        /// is true and the type is AWTX_enduro, writes and reads use the 8-byte dock header instead
        /// of the 3-byte one.
        /// </summary>
        public bool _is_logi_dock;
        /// <summary>
        /// Written into byte 4 of every dock frame, and required at byte 4 of incoming dock data
        /// frames. ReadCompleted replaces it when the dock sends a report whose bytes 3 to 5 are 00
        /// 00 0F.
        /// </summary>
        private byte _logi_dock_feature_id = 0x06;
        private string _path;
        /// <summary>
        /// The stream wraps _hDevice with ownsHandle false, so closing the stream leaves the handle
        /// open; close() and close_only release the handle separately through CloseHandleX.
        /// </summary>
        private FileStream _hidStream;
        private IntPtr _hDevice;
        /// <summary>
        /// ReadCompleted checks this flag before queuing the next read, so clearing it ends the
        /// receive loop after the read in progress.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Read by rtk_RX_thread: while true, the thread wakes at least every 1000 ms to poll;
        /// while false, it sleeps until a pulse arrives.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Loop flag of rtk_RX_thread. close() clears it and pulses _lockObjRx so the thread wakes,
        /// sees the flag and exits.
        /// </summary>
        private bool _isRxRunning;
        private Thread _threadRX;
        /// <summary>
        /// Monitor that wakes rtk_RX_thread. rtk_write pulses it after each acknowledged command so
        /// the thread polls for the reply data.
        /// </summary>
        private object _lockObjRx = new object();
        /// <summary>
        /// Time of the last successful HidD_GetFeature in rtk_read_RX. rtk_write drains pending
        /// input before sending when this is more than one second old.
        /// </summary>
        private DateTime _dtLastRXTime = DateTime.Now;
        private bool _islogTxRx = false;
        /// <summary>
        /// Text capture of the traffic, guarded by locking the list itself. Entries start with
        /// &gt;&gt; for sent frames and &lt;&lt; for received ones, and a blank entry separates
        /// commands.
        /// </summary>
        private List<string> _listTxRx = new List<string>();
        /// <summary>
        /// Set by ystech_DFU_mode only after its command succeeds, so close() sends the exit
        /// command only when entering actually worked.
        /// </summary>
        private bool _is_ystech_enter_DFU_mode;
        /// <summary>
        /// Recorded as AWTXh when the AWTXhm probe in tryConnect_AWTXh succeeds.
        /// </summary>
        private VendorType _firstTryVendorType;
        /// <summary>
        /// Counts resends in ystech_write64 after a Response Fail status. It is reset to 0 after
        /// every successful status read and in connect(path, vt); resends stop once it reaches 3.
        /// </summary>
        private int _ystech_retry_count;
        /// <summary>
        /// Handshake between RTK senders and ReadCompleted. A sender resets it, sends, then waits
        /// on it; the read callback sets its flags and pulses it when an input report starting with
        /// 0x06 arrives.
        /// </summary>
        private RTK_HID_ACK _rtk_ack = new RTK_HID_ACK();
        public UInt16 VID { get { return _vid; } }
        public UInt16 PID { get { return _pid; } }
        /// <summary>
        /// Held by rtk_RX_thread while it polls feature reports, and taken by rtk_write and by the
        /// rtk_bootloader callers, so a command is never sent in the middle of a poll.
        /// </summary>
        private object _lock_obj_RX_thread_wait = new object();
        /// <summary>
        /// Loop condition of rtk_read_RX. Writers set it false before taking
        /// _lock_obj_RX_thread_wait, so a running poll leaves its loop and releases the lock
        /// instead of running to its 10-second limit.
        /// </summary>
        private bool _isRX_thread_loop = true;
        public VendorType getVendorType() { return _vendorType; }

        /// <summary>
        /// -1 as a pointer, the value CreateFile returns when it cannot open the path.
        /// </summary>
        public static IntPtr INVALID_HANDLE_VALUE = new IntPtr((-1));

        //delegate
        public delegate bool DataNotification(byte[] data);
        /// <summary>
        /// Receives decoded payloads with the framing removed. Only rtk_read_RX uses the bool
        /// result: a handler returning true ends its polling loop. The other callers ignore it.
        /// </summary>
        public event DataNotification onDataNotification;
        public delegate bool HidDataNotification(byte[] data);
        /// <summary>
        /// Receives every raw input report before vendor decoding, report ID byte included, for all
        /// vendor types.
        /// </summary>
        public event HidDataNotification onHidDataNotification;

        /// <summary>
        /// Write Output Buffer Length
        /// </summary>
        public int OutputReportLength { get; private set; }

        /// <summary>
        /// Read Input Buffer Length
        /// </summary>
        public int InputReportLength { get; private set; }

        /// <summary>
        /// True from a successful open until close() or close_only runs.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
        }

        /// <summary>
        /// when enumerating HID device, IsScanning=true avoid interruption
        /// </summary>
        public bool IsScanning
        {
            get { return _isScanning; }
            set { _isScanning = value; }
        }

        /// <summary>
        /// Turns capture on and empties the list. removeTxRx reads the entries back and turns
        /// capture off again.
        /// </summary>
        public void logTxRx()
        {
            _islogTxRx = true;
            lock (_listTxRx) _listTxRx.Clear();
        }

        /// <summary>
        /// Counts captured lines, blank separators included.
        /// </summary>
        public int countTxRx()
        {
            return _listTxRx.Count;
        }
        /// <summary>
        /// Joins the entries with newlines, then turns capture off and clears the list under the
        /// same lock, so no locked add from another thread can fall between reading and clearing.
        /// </summary>
        public string removeTxRx()
        {
            StringBuilder sb = new StringBuilder();
            lock (_listTxRx)
            {
                foreach (string s in _listTxRx)
                {
                    sb.Append(s).Append(Environment.NewLine);
                }

                _islogTxRx = false;
                _listTxRx.Clear();
            }
            return sb.ToString();
        }

        /// <summary>
        /// WriteByOwn
        /// </summary>
        /// <param name="data"></param>
        public void write_raw_command(byte[] data)
        {
            // Null and over-length data are rejected before the try, so they throw without closing
            // the connection. Any failure inside the try releases the handle with close_only and
            // rethrows a new Exception.
            if (data == null) throw new Exception("no_data");

            if (data.Length > OutputReportLength)
                throw new Exception("Exceed Length : " + OutputReportLength);

            try
            {
                // The caller supplies the report ID in data[0]. Utils.fillData is given
                // OutputReportLength and fill byte 0x00, so the frame written has the device's
                // full output report size; unlike ystech_write64, no header or CRC is added.
                data = Utils.fillData(data, OutputReportLength, 0x00);

                if (_hidStream == null) throw new Exception("No HID connection");
                _hidStream.Write(data, 0, data.Length);

                if (_islogTxRx)
                {
                    lock (_listTxRx)
                    {
                        // Every command after the first is preceded by a blank entry, which
                        // separates the exchanges in the removeTxRx text.
                        if (_listTxRx.Count > 0)
                            _listTxRx.Add("");
                        _listTxRx.Add(">> " + BitConverter.ToString(data).Replace("-", " "));
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                // close_only drops the stream reference and closes the handle without the
                // power-saving, DFU-exit or bootloader-exit commands that close() sends first.
                close_only(_hDevice);
                throw new Exception("connect HID fail (Win32Exception) : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close_only(_hDevice);
                throw new Exception("connect HID fail (AccessViolationException) : " + ex2.Message);
            }
            catch (System.Runtime.InteropServices.SEHException ex3)
            {
                LogBinMsg.getLog().log("SEHException.ErrorCode=" + ex3.ErrorCode);
                close_only(_hDevice);
                throw new Exception("connect HID fail (SEHException) : " + ex3.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close_only(_hDevice);
                throw new Exception("connect HID fail : " + ex.Message);
            }
        }


        /// <summary>
        /// write data
        /// </summary>
        public void write_aw_command(byte[] ota_cmd,string cmd_name="")
        {
            // AWTXh chunks are at most OutputReportLength - 5 bytes, the room ystech_write64
            // leaves after the report ID, command, length and two CRC bytes. Each chunk goes out
            // as command 0x80 and waits for its own status report. For types other than AWTXh, RTK
            // and AWTX_enduro, this method writes nothing.
            if(_vendorType == VendorType.AWTXh)
            { 
                //ystech only need payload(5)+wDataLen(2)
                List<List<byte>> send_list = Utils.formBatch(ota_cmd,OutputReportLength -5, false);
                foreach (List<byte> s_list in send_list)
                {
                    ystech_write64((byte)0x80,s_list.ToArray());
                }
            }
            else if(_vendorType == VendorType.RTK)
            {
                // RTK sends the whole command as one report. rtk_write adds its own header, waits
                // for the device ACK, and uses cmd_name in error messages and capture text.
                rtk_write(ota_cmd, cmd_name);
            }
            else if(_vendorType == VendorType.AWTX_enduro)
            {
                if(_is_logi_dock)
                {
                    // Dock chunks keep 8 bytes of every report free for the dock header built
                    // below.
                    List<List<byte>> send_list = Utils.formBatch(ota_cmd, OutputReportLength - 8, false);

                    // Extra logging with each chunk size, only when the command needs more than
                    // one report.
                    if (send_list.Count > 1)
                    {
                        _log.log("OutputReportLength=" + OutputReportLength);
                        foreach (var l in send_list)
                        {
                            _log.log("list.Count=" + l.Count);
                        }
                    }
                    foreach (List<byte> s_list in send_list)
                    {
                        /*
                         Dongle Format
                        01 11 AW Length 00 06 1d  00  AW [     Payload    ]
                        01 11 02 03     00 06 1d  30  50 49 [XX XX ......]
                        01 11 02 1e     00 06 1d  0f  d2 
                         */
                        List<byte> body_list = new List<byte>();
                        // Bytes 3 and 7 of the header are written from this batch. Byte 2 is the
                        // payload length plus 5 and the final header byte is the payload length,
                        // so a 3-byte chunk gives 01 11 08 00 06 1d 00 03. Byte 4 is the feature ID
                        // the dock announced (0x06 until it announces one). Each chunk is at most
                        // OutputReportLength - 8 bytes, which together with the 8 header bytes
                        // fills one report.
                        body_list.AddRange(new byte[] { 0x01, 0x11, (byte)(s_list.Count + 5), 0x00, _logi_dock_feature_id, 0x1d, 0x00, (byte)s_list.Count });//payload_length
                        body_list.AddRange(s_list);
                        // hid_write pads the frame to OutputReportLength and reads nothing back;
                        // any reply reaches the caller only through ReadCompleted and
                        // onDataNotification.
                        hid_write(body_list.ToArray());
                    }
                }
                else
                { 
                    // The non-dock format accepts only a payload that fits one report; with a
                    // 64-byte report the limit is 61 bytes. formBatch below is therefore never
                    // given more than one chunk's worth of data.
                    if (ota_cmd.Length > OutputReportLength - 3)
                        throw new Exception("Exceed max OutputReportLength = " + (OutputReportLength - 3) +", data length=" + ota_cmd.Length);

                    /*
                     Enduro Format
                        08 80 AW Length [     Payload    ]
                        08 80 03        50 49 [XX XX ...]
                     */
                    List<List<byte>> send_list = Utils.formBatch(ota_cmd, OutputReportLength-3, false);
                    foreach (List<byte> s_list in send_list)
                    {
                        List<byte> body_list = new List<byte>();
                        // ReadCompleted strips the same three bytes, 08 80 and the length, from
                        // incoming enduro reports.
                        body_list.AddRange(new byte[] { 0x08, 0x80, (byte)(s_list.Count) });//payload_length
                        body_list.AddRange(s_list);
                        hid_write(body_list.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Writes one report through the stream with cmd[0] as the report ID. Shorter input is
        /// copied into a zeroed buffer of OutputReportLength bytes, so a 10-byte command on a
        /// 65-byte report is sent as 65 bytes; input of exactly that length is written as is. The
        /// null and length checks throw before the try and leave the connection open, while other
        /// failures call close_only.
        /// </summary>
        public void hid_write(byte[] cmd)
        {
            if (cmd == null) throw new Exception("no_data");
            if (cmd.Length > OutputReportLength) throw new Exception("exceed OutputReportLength=" + OutputReportLength);
            try
            {
                if (_hidStream == null) throw new Exception("No HID connection");

                byte[] buf = cmd;
                if (cmd.Length < OutputReportLength)
                {
                    buf = new byte[OutputReportLength];
                    Array.Copy(cmd, buf, cmd.Length);
                }


                _log.log("[HID_TX]" + BitConverter.ToString(buf));

                _hidStream.Write(buf, 0, buf.Length);
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                close_only(_hDevice);
                throw new Exception("connect HID fail (Win32Exception) : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close_only(_hDevice);
                throw new Exception("connect HID fail (AccessViolationException) : " + ex2.Message);
            }
            catch (SEHException ex3)
            {
                _log.log("SEHException.ErrorCode=" + ex3.ErrorCode);
                _log.writeError(ex3);
                close_only(_hDevice);
                throw new Exception("connect HID fail (SEHException) : " + ex3.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close_only(_hDevice);
                throw new Exception("connect HID fail : " + ex.Message);
            }
        }


        /// <summary>
        /// iS2211 only
        /// </summary>
        /// <param name="vid"></param>
        public void ystech_set_vid(byte[] vid)
        {
            // Exactly two bytes are required. They go out as the payload of command 0x86, and the
            // call returns only after a status report with 0x4F at byte 1; otherwise
            // ystech_write64 throws.
            if (vid == null || vid.Length != 2)
                throw new Exception("VID should be 2 bytes");

            _log.log("ystech_set_vid, vid=" + BitConverter.ToString(vid));
            // 82 86 02 0F 50 02 95 95 
            ystech_write64(0x86, vid);
            _log.log("ystech_set_vid_ok");
        }

        /// <summary>
        /// is iS2211 only
        /// </summary>
        /// <param name="pid"></param>
        public void ystech_set_pid(byte[] pid)
        {
            // Same exchange as ystech_set_vid, using command 0x87.
            if (pid == null || pid.Length != 2)
                throw new Exception("PID should be 2 bytes");

            _log.log("ystech_set_pid, vid=" + BitConverter.ToString(pid));
            // 82 87 02 0F 50 03 95 95
            ystech_write64(0x87, pid);
            _log.log("ystech_set_pid_ok");
        }

        /// <summary>
        /// iS2211 only
        /// </summary>
        /// <param name="name"> 1~60 Bytes</param>
        public void ystech_set_usb_name(string name)
        {
            // The length is checked on the UTF-8 bytes, not the characters. Twenty characters of
            // three bytes each, 60 bytes, is the longest such name accepted. A null name makes
            // GetBytes throw ArgumentNullException.
            byte[] names = System.Text.Encoding.UTF8.GetBytes(name);
            if (names.Length < 1 || names.Length > 60)
                throw new Exception("USB name lenght should be 1~60");

            _log.log("ystech_set_usb_name, name=" + name);
            ystech_write64(0x88, names);
            _log.log("ystech_set_usb_name");
        }

        /// <summary>
        /// Sends command 0x84 with payload 01. Index 0 of the status report is the report ID and
        /// index 1 the status byte, so the version text is taken from index 2 up to the first 0x00
        /// or the end of the buffer and decoded as UTF-8. test_is_ystech uses this call as its
        /// probe.
        /// </summary>
        public String ystech_read_fw_version()
        {
            _log.log("ystech_read_fw_version");

            // 82 84 01 0F 8D 01
            byte[] cmd = new byte[] { 0x01 };
            byte[] rx = ystech_write64(0x84, cmd);

            List<byte> lstData = new List<byte>();
            for (int i = 2; i < rx.Length; i++)
            {
                if (rx[i] == 0x00)
                    break;
                else
                    lstData.Add(rx[i]);
            }

            return System.Text.Encoding.UTF8.GetString(lstData.ToArray());
        }


        /// <summary>
        /// is iS2211 only
        /// </summary>
        /// <param name="is_EnablePowerSaving">false:83 85 01 36 EF 01 ,true:83 85 01 60 76 02</param>
        public void ystech_Power_Saving(bool is_EnablePowerSaving)
        {
            // close() calls this with true for AWTXh, and after_connecting_ysteck calls it with
            // false for firmware V1.4.6 or later, so power saving is off only while the tool is
            // connected.
            _log.log("ystech_Power_Saving, is_EnablePowerSaving=" + is_EnablePowerSaving);
            // [false]83 85 01 36 EF 01
            // [true ]83 85 01 60 76 02
            byte value = is_EnablePowerSaving ? (byte)0x02 : (byte)0x01;
            ystech_write64(0x85, new byte[] { value });
            _log.log(is_EnablePowerSaving ? "HID_CMD_POWER_SAVING_Enable" : "HID_CMD_POWER_SAVING_Disable");
        }

        /// <summary>
        /// 82 82 01 98 D3 01 / 82 82 02 E1 7E 02
        /// of 80-20-09-20-8D-00-XX
        /// </summary>
        public void ystech_LL_Test_Mode(bool isEnter)
        {
            // Unlike ystech_DFU_mode, this method does not check the vendor type; it always goes
            // through ystech_write64.
            byte value = isEnter ? (byte)0x01 : (byte)0x02;
            ystech_write64(0x82, new byte[] { value });
            _log.log(isEnter ? "HID_CMD_LL_TEST_MODE_Enter" : "HID_CMD_LL_TEST_MODE_Exit");
        }

        /// <summary>
        /// ENTER DFU MODE - 82 01 01 4B E6 ZZ
        ///  EXIT DFU MODE - 82 01 02 CA 26 ZZ 
        /// </summary>
        internal void ystech_DFU_mode(bool isEnter)
        {
            // Returns silently for any type other than AWTXh.
            if (getVendorType() != VendorType.AWTXh) return;

            _log.log("ystech_DFU_mode=" + isEnter);
            byte value = isEnter ? (byte)0x01 : (byte)0x02;
            ystech_write64(0x81, new byte[] { value });
            _log.log(isEnter ? "HID_ENTER_DFU_MODE" : "HID_EXIT_DFU_MODE");
            _is_ystech_enter_DFU_mode = isEnter;
        }


        /// <summary>
        /// Builds one ystech frame: report ID, command byte, real payload length, two CRC bytes,
        /// then the payload zero-padded to InputReportLength - 5 bytes, for exactly
        /// InputReportLength bytes in all. It writes the frame, reads the reply with
        /// ystech_get_status_report, and returns that buffer. A Response Fail status leads to a
        /// resend after 50 ms; other failures close the handle and throw.
        /// </summary>
        private byte[] ystech_write64(byte hid_cmd, byte[] cmds)
        {
            // Array.Copy throws if cmds is longer than InputReportLength - 5 (59 bytes for a
            // 64-byte report). That exception is raised before the try, so it does not close the
            // handle.
            byte[] real_cmds = new byte[InputReportLength - 5];
            Array.Copy(cmds, real_cmds, cmds.Length);

            // ystech_get_status_report follows the same rule for the report ID of its request
            // buffer: 0x02 for 64-byte reports, otherwise 0.
            byte tx_cmd = 0;
            if(InputReportLength == 64)
                tx_cmd  = 0x02;

            List<byte> tx = new List<byte>();
            tx.Add(tx_cmd); //report_id
            tx.Add(hid_cmd);
            tx.Add((byte)cmds.Length);
            // Two zero placeholders: the CRC is computed over the whole frame with these bytes at
            // zero, then written in their place.
            tx.AddRange(new byte[2]);
            tx.AddRange(real_cmds);

            // BitConverter.GetBytes follows the machine's byte order, so on little-endian Windows
            // the low CRC byte goes to index 3 and the high byte to index 4.
            byte[] crc_bytes = BitConverter.GetBytes(ystech_Crc16Ccitt(tx.ToArray()));
            tx[3] = crc_bytes[0];
            tx[4] = crc_bytes[1];
            byte[] buf = tx.ToArray();
            
            _log.log("[HID_TX]" + BitConverter.ToString(buf));

            try
            {
                if (_hidStream == null) throw new Exception("No HID connection");

                _hidStream.Write(buf, 0, buf.Length);

                if (_islogTxRx)
                {
                    lock (_listTxRx)
                    {
                        if (_listTxRx.Count > 0)
                            _listTxRx.Add("");
                        _listTxRx.Add(">> " + BitConverter.ToString(buf).Replace("-", " "));
                    }
                }

                // The answer is pulled synchronously with HidD_GetInputReport rather than taken
                // from the async read loop. Clearing the counter on success gives later calls
                // their full three resends.
                byte[] ret = ystech_get_status_report();
                _ystech_retry_count = 0;
                return ret;
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                close_only(_hDevice);
                throw new Exception("connect HID device fail (Win32Exception) : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close_only(_hDevice);
                throw new Exception("connect HID device fail (AccessViolationException) : " + ex2.Message);
            }
            catch (System.Runtime.InteropServices.SEHException ex3)
            {
                LogBinMsg.getLog().log("SEHException.ErrorCode=" + ex3.ErrorCode);
                close_only(_hDevice);
                throw new Exception("connect HID device fail (SEHException) : " + ex3.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                // Only the exact message Response Fail, thrown for status 0x46, is retried; an
                // unknown status has a longer message and is not. Each retry resends the whole
                // frame, so a device that keeps answering 0x46 sees four attempts in total before
                // the handle is closed.
                if (ex.Message != null && ex.Message.Equals("Response Fail"))
                {
                    if (_ystech_retry_count < 3)
                    {
                        System.Threading.Thread.Sleep(50);
                        _ystech_retry_count += 1;
                        _log.log("_ystech_retry_count=" + _ystech_retry_count);
                        return ystech_write64(hid_cmd, cmds);
                    }
                }
                close_only(_hDevice);
                throw new Exception("connect HID device fail : " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one input report synchronously. Byte 1 is the status: 0x4F returns the buffer,
        /// 0x46 throws Response Fail, and any other value triggers one more read. A second unknown
        /// value throws with the value in hex; a zero status, for example, gives Response Fail,
        /// Unknow (0x0).
        /// </summary>
        public byte[] ystech_get_status_report(bool is_retried = false)
        {
            byte[] retBuffer = new byte[InputReportLength];
            retBuffer[0] = 0x00;
            if (InputReportLength == 64)
                retBuffer[0] = 0x02;
            
            bool ret = HID_WIN.HidD_GetInputReport(_hDevice, retBuffer, retBuffer.Length);
            _log.log("HidD_GetInputReport=" + ret);
            _log.log("reply_report=" + BitConverter.ToString(retBuffer));
            if (!ret) throw new Exception("GetInputReport fail");

            if (_islogTxRx)
            {
                lock (_listTxRx) _listTxRx.Add("<< " + BitConverter.ToString(retBuffer).Replace("-", " "));
            }

            if (retBuffer[1] == 0x4F) return retBuffer;
            if (retBuffer[1] == 0x46) throw new Exception("Response Fail");

            if(is_retried)
                throw new Exception("Response Fail, Unknow (0x"+retBuffer[1].ToString("X") +")");

            _log.log("retry_HidD_GetInputReport, Response Fail, Unknow (0x" + retBuffer[1].ToString("X") + ")");
            return ystech_get_status_report(true);
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0, processed most significant bit first
        /// through a 256-entry table that is rebuilt on every call. An empty array returns 0.
        /// </summary>
        private static UInt16 ystech_Crc16Ccitt(byte[] bytes)
        {
            const UInt16 poly = 0x1021;
            UInt16[] table = new UInt16[256];
            UInt16 temp, value;
            UInt16 crc = 0x0000;
            for (int i = 0; i < table.Length; i++)
            {
                temp = 0;
                // The index is placed in the high byte so the bit loop can test bit 15 on each of
                // its eight shifts.
                value = (UInt16)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    if (((temp ^ value) & 0x8000) != 0)
                        temp = (UInt16)((temp << 1) ^ poly);
                    else
                        temp <<= 1;
                    value <<= 1;
                }
                table[i] = temp;
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                // Shifts the CRC left by one byte and XORs in the table entry selected by the old
                // high byte XOR the input byte.
                crc = (UInt16)((crc << 8) ^ table[(crc >> 8) ^ (0xFF & bytes[i])]);
            }
            return crc;
        }

        /// <summary>
        /// Polls mxtech_get_status_report_imp about every millisecond until byte 0 of a report is
        /// 0x4F. Note that this reads byte 0 (the report ID position), while
        /// ystech_get_status_report reads byte 1. Once more than timeout ms have passed, it throws
        /// no_response if the latest read failed, or Response Fail with that report's byte 0 in hex
        /// if it succeeded with another value.
        /// </summary>
        public byte[] mxtech_get_status_report(int timeout = 3000)
        {
            byte[] ret = null;
            int wait_count = -1;
            DateTime dtStart = DateTime.Now;
            do
            {
                wait_count += 1;

                if (DateTime.Now.Subtract(dtStart).TotalMilliseconds > timeout)
                {
                    if (ret == null)
                        throw new VELROVIO.AW_Exception(VELROVIO.AW_ErrorCode.no_response);
                    else
                        throw new VELROVIO.AW_Exception("Response Fail (" + ret[0].ToString("X") + ")");
                }
                System.Threading.Thread.Sleep(1);
                ret = mxtech_get_status_report_imp();

            } while (ret == null || ret[0] != 0x4F);

            return ret;
        }

        /// <summary>
        /// Requests report ID 0x01 into a fixed 64-byte buffer, whatever InputReportLength is, and
        /// returns null when HidD_GetInputReport fails. Only successful reads are captured.
        /// </summary>
        public byte[] mxtech_get_status_report_imp()
        {
            byte[] retBuffer = new byte[64];
            retBuffer[0] = 0x01;  //report_id
            bool ret = HID_WIN.HidD_GetInputReport(_hDevice, retBuffer, retBuffer.Length);

            if(_islogTxRx & ret)
                lock (_listTxRx) _listTxRx.Add("<< " + BitConverter.ToString(retBuffer).Replace("-", " "));

            if (ret)
                return retBuffer;
            else return null;
        }



        #region connect/close

        /// <summary>
        /// Closes and reopens the last path with the stored _vendorType, so the ystech setup or RTK
        /// bootloader entry runs again. _path must have been set by an earlier connect.
        /// </summary>
        public void reconnect()
        {
            _log.log("close_before_reconnect");
            close();
            _log.log("reconnecting");
            connecting(_path);
            _log.log("reconnected_successfully");
        }

        public void connect_auto_select(string path)
        {
            // Throws No HID connection both when the path gives no capability info and when its
            // type is not one of the four accepted. _vid and _pid are left unchanged.
            HID_LIST.HID_Info hi = HID_LIST.getCaps(path);
            if (hi == null)
                throw new Exception("No HID connection");

            VendorType vt = HID_LIST.getVendorType(hi);
            if (vt != VendorType.AWTXm && vt != VendorType.AWTXh && vt != VendorType.AWTXhm && vt != VendorType.RTK)
                throw new Exception("No HID connection");

            _vendorType = vt;
            connecting(hi.Path);
            _log.log("path_connected=" + hi.Path);
        }

        public void connect_auto_select(UInt16 vid, UInt16 pid)
        {
            _log.log("connect_auto_select");
            _vid = vid;
            _pid = pid;
            List<HID_LIST.HID_Info> hid_list = HID_LIST.GetHidDeviceAllListInfo(new UInt16[] { vid }, new UInt16[] { pid });
            Exception ex_ret = null;
            // Tries each matching device in list order and stops at the first path that opens. If
            // every candidate fails, the last failure is rethrown. If nothing matched, No HID
            // connection is thrown only when _isConnected is false.
            foreach (HID_LIST.HID_Info hi in hid_list)
            {
                if (hi.VID == vid && hi.PID == pid)
                {
                    VendorType vt = HID_LIST.getVendorType(hi);
                    if (vt == VendorType.AWTXm || vt == VendorType.AWTXh || vt == VendorType.AWTXhm || vt == VendorType.RTK)
                    {
                        string p = hi.Path;
                        _log.log("try_path=" + p);
                        try
                        {
                            // Set before connecting so it takes the type-specific open path; after
                            // a failure it keeps the failed candidate's type.
                            _vendorType = vt;
                            connecting(p);
                            _log.log("path_connected=" + p);
                            return;
                        }
                        catch (Exception ex)
                        {
                            _log.writeError(ex);
                            ex_ret = ex;
                        }
                    }
                }
            }
            if (ex_ret != null)
                throw ex_ret;

            if (!_isConnected)
                throw new Exception("No HID connection");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="vt"></param>
        /// <param name="serial_number"></param>
        public void connect(UInt16 vid, UInt16 pid, VendorType vt, string serial_number = null)
        {
            _vendorType = vt;
            _vid = vid;
            _pid = pid;
            // Assigned only here in this class, so the other connect methods keep whatever value
            // an earlier call left.
            _is_logi_dock = HID_LIST.isDrataTro(_vid,_pid);
            _log.log("_is_logi_dock=" + _is_logi_dock);
            List<HID_LIST.HID_Info> hid_list = HID_LIST.GetHidDeviceAllListInfo(new UInt16[] { vid }, new UInt16[] { pid });
            Exception ex_ret = null;
            foreach (HID_LIST.HID_Info hi in hid_list)
            {
                // A null or empty serial_number matches any device; otherwise the serial must
                // match exactly. The type detected by HID_LIST must also equal vt.
                if (hi.VID == vid && hi.PID == pid
                    && (serial_number == null || serial_number.Length <= 0 || hi.SerialNumber.Equals(serial_number))
                    && HID_LIST.getVendorType(hi) == vt)
                {
                    string p = hi.Path;
                    _log.log("try_path=" + p);
                    try
                    {
                        connecting(p);
                        _log.log("path_connected=" + p);
                        return;
                    }
                    catch (Exception ex)
                    {
                        _log.writeError(ex);
                        ex_ret = ex;
                    }
                }
            }
            if(ex_ret != null)
                throw ex_ret;

            if (!_isConnected)
                throw new Exception("No HID connection");
        }

        public void connect(string path, VendorType vt)
        {
            // VendorType.none makes HID_LIST detect the type from the path. VID and PID are parsed
            // from the path text, and the ystech retry counter is reset before opening.
            if (vt == VendorType.none)
                _vendorType = HID_LIST.getVendorType(path);
            else
                _vendorType = vt;

            _path = path;
            HID_WIN.getVidPidFromPath(path, out _vid, out _pid);
            _ystech_retry_count = 0;
            connecting(path);
        }

        /// <summary>
        /// Dispatches the open by _vendorType, which callers must set first. AWTXh opens the stream
        /// and runs the firmware-version handshake. RTK opens with connect_rtk, then asks for
        /// bootloader entry; a failure there is only logged, so the connection stays open. AWTXm
        /// and AWTX_enduro only open the stream.
        /// </summary>
        private void connecting(string path)
        {
            _path = path;
            if (_vendorType == VendorType.AWTXh)
            {
                connect(path);
                after_connecting_ysteck(path);
            }
            else if(_vendorType == VendorType.RTK)
            {
                connect_rtk(path);

                //use HID_BOOTLOADER to enter ISP mode
                try
                {
                    // Clearing the loop flag makes any poll in rtk_read_RX leave its loop and
                    // release the lock, so the bootloader command cannot interleave with a
                    // feature-report read.
                    _isRX_thread_loop = false;
                    lock (_lock_obj_RX_thread_wait)
                    {
                        rtk_bootloader(true);
                    }
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }
            }
            else if (_vendorType == VendorType.AWTXm) 
            {
                connect(path);
                return;
            }
            else if(_vendorType == VendorType.AWTX_enduro)
            {
                connect(path);
                return;
            }
            else if (_vendorType == VendorType.AWTXhm)
            {
                // The hybrid type is probed as AWTXh by reading its firmware version. If the probe
                // fails, _vendorType remains AWTXh and the opened handle is closed.
                if(tryConnect_AWTXh(path))
                {
                    return;
                }
                close();
                throw new Exception("HID type can not be detected");
            }
            else
            {
                throw new Exception("not_support_type=" + _vendorType);
            }
        }







        /// <summary>
        /// Opens the path as AWTXh and probes it with a firmware-version read. On success,
        /// after_connecting_ysteck reads the version a second time. On failure it returns false and
        /// connecting closes the handle. If the open itself throws, connect has already called
        /// close() and the exception propagates.
        /// </summary>
        private bool tryConnect_AWTXh(string path)
        {
            _log.log("tryConnect_AWTXh");
            _vendorType = VendorType.AWTXh;
            connect(path);
            bool is_ystech = test_is_ystech();
            if (is_ystech)
            {
                after_connecting_ysteck(path);
                _firstTryVendorType = VendorType.AWTXh;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception from the probe counts as not ystech. The probe may already have released
        /// the handle, because ystech_write64 calls close_only on each failure it does not retry.
        /// </summary>
        private bool test_is_ystech()
        {
            try
            {
                string ver = ystech_read_fw_version();
                return true;
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the firmware version and turns power saving off for V1.4.6 or later, as ranked by
        /// toVersionLong. Any failure closes the connection and rethrows the same exception object,
        /// so the open is not left half set up.
        /// </summary>
        private void after_connecting_ysteck(string path)
        {
            try
            {
                string version = ystech_read_fw_version();
                _log.log("[ys_tech] fw_version=" + version);

                //available from 1.4.6
                //83-85-01-36-EF-01
                if (toVersionLong(version) >= toVersionLong("V1.4.6"))
                    ystech_Power_Saving(false);
            }
            catch (Exception ex)
            {
                _log.writeError("[ystech_read_fw_version_fail]" + ex.Message);
                close();
                throw ex;
            }
        }

        public static UInt32 toVersionLong(string version_str)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in version_str)
                {
                    // Only digits and dots survive, so V1.4.6 becomes 1.4.6, and V1.4.6-beta2
                    // becomes 1.4.62, which ranks as 1004062.
                    if (Char.IsDigit(c) || c == '.')
                        sb.Append(c);
                }

                version_str = sb.ToString();
                string[] vs = version_str.Split('.');
                UInt32 ret = 0;
                for (int i = 0; i < vs.Length; i++)
                {
                    // Each part is weighted by 1000^(2 - index), so "1.4.6" gives 1004006 and "2.0"
                    // gives 2000000. Parts up to 999 keep to their own three digits.
                    ret += (UInt32)(Convert.ToInt32(vs[i]) * Math.Pow(1000, 2 - i));
                }

                return ret;
            }
            catch(Exception)
            {
                // A version string that cannot be parsed returns 1004006, the V1.4.6 threshold, so
                // the power-saving command is still sent.
                return 1004006;
            }
        }

        private void logCaps(HID_WIN.HIDP_CAPS caps)
        {
            _log.log("\tInputReportByteLength=" + caps.InputReportByteLength);
            _log.log("\tOutputReportByteLength=" + caps.OutputReportByteLength);
        }

        /// <summary>
        /// Opens the path for overlapped read and write with shared read and write access, reads
        /// the report lengths from the parsed capabilities, wraps the handle in an asynchronous
        /// FileStream buffered to InputReportLength, and starts the read loop. _vendorType is not
        /// changed. Any failure calls close() and rethrows with a connect HID prefix.
        /// </summary>
        public void connect(string path)
        {
            try
            {
                _path = path;
                IntPtr handle = HID_WIN.CreateFile(path, 0xC0000000 /*Read Write */, 0x3 /* ShareMode Read Write*/, 0, 0x03, 0x40000000 /* Overlapped */, 0);
                if (INVALID_HANDLE_VALUE == handle) throw new Exception("invalid device");
                IntPtr PreparsedData;
                HID_WIN.HidD_GetPreparsedData(handle, out PreparsedData);
                HID_WIN.HIDP_CAPS caps;
                HID_WIN.HidP_GetCaps(PreparsedData, out caps);
                HID_WIN.HidD_FreePreparsedData(PreparsedData);

                // HidP_GetCaps counts the report ID byte in these lengths, and every write and
                // read buffer in this class is sized from them.
                OutputReportLength = caps.OutputReportByteLength;
                InputReportLength = caps.InputReportByteLength;

                logCaps(caps);


                _hidStream = new FileStream(new SafeFileHandle(handle, false), FileAccess.ReadWrite, InputReportLength, true);
                _isConnected = true;
                // _isConnected is set just before this call so that when the first read completes,
                // ReadCompleted already sees the connection as open and queues the next read.
                BeginAsyncRead();

                _hDevice = handle;


                _log.log("HID_Connected=" + _path);
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("connect HID device fail (Win32Exception) : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("connect HID device fail (AccessViolationException) : " + ex2.Message);
            }
            catch (System.Runtime.InteropServices.SEHException ex3)
            {
                _log.writeError(ex3);
                close();
                throw new Exception("connect HID fail (SEHException) : " + ex3.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close();
                throw new Exception("connect HID device fail : " + ex.Message);
            }
        }



        /// <summary>
        /// Releases the given handle and clears _hDevice, _isConnected and _hidStream without
        /// closing the stream or sending device commands. Write failures use it instead of close(),
        /// which for AWTXh would first send more ystech commands. Clearing _isConnected also stops
        /// ReadCompleted from queuing more reads.
        /// </summary>
        private void close_only(IntPtr ip)
        {
            HID_WIN.CloseHandleX(ip);
            _hDevice = IntPtr.Zero;
            _isConnected = false;
            _hidStream = null;
        }


        /// <summary>
        /// Runs the vendor shutdown steps, then releases the stream and the handle. For a connected
        /// RTK device, it asks the device to leave its bootloader, then stops the RX thread by
        /// clearing _isRxRunning and pulsing _lockObjRx. Each step logs its own errors, and the
        /// next step still runs.
        /// </summary>
        public void close()
        {
            if (_vendorType == VendorType.RTK)
            {
                try
                {
                    if (_isConnected)
                    {
                        _isRX_thread_loop = false;
                        lock (_lock_obj_RX_thread_wait)
                        {
                            rtk_bootloader(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }

                //set stop flag
                _isRxRunning = false;
                lock (_lockObjRx)
                {
                    System.Threading.Monitor.Pulse(_lockObjRx);
                }
            }

            // Cleared before the stream is closed, so ReadCompleted, woken by the close, does not
            // queue another read.
            _isConnected = false;
            if (_hidStream != null)
            {
                try
                {
                    // These ystech commands go through ystech_write64, whose failures call
                    // close_only and null _hidStream; the null check before the stream close
                    // covers that case.
                    if (_vendorType == VendorType.AWTXh)
                        ystech_Power_Saving(true);
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }

                try
                {
                    if (_vendorType == VendorType.AWTXh && _is_ystech_enter_DFU_mode)
                        ystech_DFU_mode(false);
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }

                try
                {
                    if (_hidStream != null) _hidStream.Close();
                    _log.log("close_hid_stream");
                }
                catch (Exception ex)
                {
                    _log.writeError(ex);
                }
            }

            _hidStream = null;

            try
            {
                HID_WIN.CloseHandleX(_hDevice);
                _log.log("close_hid_handle");
            }
            catch (System.Runtime.InteropServices.SEHException ex3)
            {
                _log.log("SEHException.ErrorCode=" + ex3.ErrorCode);
                _log.writeError(ex3);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
            }
        }

        /// <summary>
        /// Queues one overlapped read of InputReportLength bytes and passes the buffer as the async
        /// state so ReadCompleted can find it. An ObjectDisposedException is only logged; I/O and
        /// other errors call close().
        /// </summary>
        private void BeginAsyncRead()
        {
            try
            {
                byte[] buf = new byte[this.InputReportLength];
                _hidStream.BeginRead(buf, 0, buf.Length, new AsyncCallback(ReadCompleted), buf);
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine(ex.Message);
                _log.writeError(ex);
            }
            catch (System.IO.IOException ex)
            {
                _log.writeError(ex);
                close();
            }
            catch (SEHException ex)
            {

                _log.log("se.ErrorCode=" + ex.ErrorCode);
                _log.writeError(ex);
                close();
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close();
            }
        }

        /// <summary>
        /// Called when a queued read finishes. It ends the read, hands the raw buffer to
        /// onHidDataNotification, decodes it by vendor type, and raises onDataNotification with the
        /// payload. Exceptions are logged, and the finally block queues the next read while the
        /// connection is open, which keeps the receive loop running.
        /// </summary>
        private void ReadCompleted(IAsyncResult iResult)
        {
            byte[] buf = (byte[])iResult.AsyncState;
            
            try
            {
                
                if (buf == null) return;

                // A null stream means close() or close_only has run. Returning here skips EndRead,
                // and the finally block does not queue another read.
                if (_hidStream == null)
                    return;
                {
                    // The byte count EndRead returns is not used; the whole buffer, sized to
                    // InputReportLength, is passed on.
                    _hidStream.EndRead(iResult);

                    if (onHidDataNotification != null)
                        onHidDataNotification.Invoke(buf);

                    _log.log("[HID_TX_ack]" + BitConverter.ToString(buf));

                    if (buf.Length == 0)
                        return;

                   
                    if (_vendorType == VendorType.RTK)
                    {
                        // Any ACK report counts as answered. IS_OK needs 0x5A at byte 1, so other
                        // values make senders report response fail rather than no_response.
                        if (buf[0] == 0x06)
                        {
                            lock (_rtk_ack)
                            {
                                _rtk_ack.IS_ACK = true;
                                _rtk_ack.IS_OK = (buf[1] == 0x5A);
                                System.Threading.Monitor.Pulse(_rtk_ack);
                            }
                        }
                    }
                    else if (_vendorType == VendorType.AWTXh)
                    {
                        // Report ID 0x00 or 0x02, the IDs ystech_write64 uses, carries the payload
                        // length at byte 1 and the data from byte 2. For example, 02 03 AA BB CC
                        // yields AA BB CC. A length past the buffer end makes Array.Copy throw,
                        // and the catch below logs it.
                        if (buf[0] == 0x00 || buf[0]== 0x02)
                        {
                            byte[] new_byte = new byte[buf[1]];
                            Array.Copy(buf, 2, new_byte, 0, new_byte.Length);
                            if (onDataNotification != null)
                                onDataNotification.Invoke(new_byte);
                            if (_islogTxRx)
                            {
                                lock (_listTxRx) _listTxRx.Add("<< " + BitConverter.ToString(new_byte).Replace("-", " "));
                            }
                        }
                    }
                    else if (_vendorType == VendorType.FT260)
                    {
                        // Report IDs 0xF0 to 0xFE use the same layout: length at byte 1, data from
                        // byte 2.
                        if (buf[0] >= 0xF0 && buf[0] <= 0xFE)
                        {
                            byte[] new_byte = new byte[buf[1]];
                            Array.Copy(buf, 2, new_byte, 0, new_byte.Length);
                            _log.log("ftdi_RX=" + BitConverter.ToString(new_byte));
                            if (onDataNotification != null)
                                onDataNotification.Invoke(new_byte);
                        }
                    }
                    else if (_vendorType == VendorType.AWTX_enduro)
                    {
                        if(_is_logi_dock)
                        {
                            // The payload is byte 2 minus 5 bytes, starting at index 8, so it
                            // includes the 50 49 bytes. With byte 2 at 0x08, the payload is the
                            // three bytes 50 49 xx, mirroring the header write_aw_command builds.
                            if (buf[0] == 0x01 && buf[1] == 0x11 && buf[4] == _logi_dock_feature_id && buf[8] == 0x50 && buf[9] == 0x49 && buf[2] > 0x05)
                            {
                                byte[] new_byte = new byte[buf[2] - 0x05];
                                Array.Copy(buf, 8, new_byte, 0, new_byte.Length);
                                if (onDataNotification != null)
                                    onDataNotification.Invoke(new_byte);
                            }

                            //01 11 02 47 00 00 0F 06 80 39
                            if (buf[0] == 0x01 && buf[1] == 0x11 && buf[3] == 0x00 && buf[4] == 0x00 && buf[5] == 0x0F)
                            {
                                // Later dock writes put this value at header byte 4, and later
                                // dock reads require it there.
                                _logi_dock_feature_id = buf[6];
                                _log.log("_logi_dock_feature_id=" + _logi_dock_feature_id);
                            }
                        }
                        else
                        {
                            // Non-dock enduro replies mirror the write header: 08 80, the length
                            // at byte 2, and the payload from byte 3.
                            if (buf[0] == 0x08 && buf[1] == 0x80)
                            {
                                byte[] new_byte = new byte[buf[2]];
                                Array.Copy(buf, 3, new_byte, 0, new_byte.Length);
                                if (onDataNotification != null)
                                    onDataNotification.Invoke(new_byte);
                            }
                        }
                    }

                }
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                LogBinMsg.getLog().writeError(ex2);
            }
            catch (AccessViolationException ex2)
            {
                LogBinMsg.getLog().writeError(ex2);
            }
            catch (System.Runtime.InteropServices.SEHException ex3)
            {
                LogBinMsg.getLog().log("SEHException.ErrorCode=" + ex3.ErrorCode);
            }
            catch (Exception ex)
            {
                LogBinMsg.getLog().writeError(ex);
            }
            finally
            {
                // Queuing here re-arms the read after success and after every caught exception, as
                // long as the connection is still open.
                try
                {
                    if (_isConnected && _hidStream != null)
                    {
                        BeginAsyncRead();
                    }
                }
                catch (Exception ex1)
                {
                    Console.WriteLine(ex1.Message);
                    Console.WriteLine(ex1.StackTrace);
                }
            }
        }
        #endregion

        #region RTK
        /// <summary>
        /// Opens the path like connect(string), but forces _vendorType to RTK and requires an
        /// output report length of 515 bytes. Besides the async read loop, it starts rtk_RX_thread.
        /// Failures call close() and rethrow.
        /// </summary>
        public void connect_rtk(string path)
        {
            try
            {
                _log.log("CreateFile_ing=" + path);
                IntPtr handle = HID_WIN.CreateFile(path, 0xC0000000 /*Read Write */, 0x3 /* ShareMode Read Write*/, 0, 0x03, 0x40000000 /* Overlapped */, 0);
                if (INVALID_HANDLE_VALUE == handle) throw new Exception("invalid device");
                // Stored before the capability checks, so close() in the catch releases this
                // handle even when the 515-byte check fails.
                _hDevice = handle;
                _log.log("CreateFile_ok=" + handle);
                IntPtr PreparsedData;
                HID_WIN.HidD_GetPreparsedData(handle, out PreparsedData);
                HID_WIN.HIDP_CAPS caps;
                uint ret = HID_WIN.HidP_GetCaps(PreparsedData, out caps);
                _log.log("HidP_GetCaps_ok=" + ret);
                HID_WIN.HidD_FreePreparsedData(PreparsedData);

                OutputReportLength = caps.OutputReportByteLength;
                InputReportLength = caps.InputReportByteLength;

                logCaps(caps);

                if(OutputReportLength != 515)
                {
                    throw new Exception("OutputReportLength_not_515");
                }
                _hidStream = new FileStream(new SafeFileHandle(handle, false), FileAccess.ReadWrite, InputReportLength, true);
                _log.log("create_FileStream_ok");
                _isConnected = true;
                _vendorType = VendorType.RTK;
                BeginAsyncRead();

                // Set before the thread starts so its loop does not exit on the first check.
                _isRxRunning = true;
                _threadRX = new Thread(() => { rtk_RX_thread(); });
                _threadRX.Start();
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("connect HID device fail (Win32Exception) : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("connect HID device fail (AccessViolationException) : " + ex2.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close();
                throw new Exception("connect HID device fail : " + ex.Message);
            }
        }
        

        /// <summary>
        /// Sends a fixed 9-byte command, padded to OutputReportLength, with HidD_SetOutputReport
        /// and waits up to 2000 ms for the ACK ReadCompleted decodes. The two commands differ only
        /// in byte 1. It returns on an OK ACK, throws response fail on any other ACK, and throws
        /// no_response on timeout. connecting and close call it with the poll flag cleared and
        /// _lock_obj_RX_thread_wait held.
        /// </summary>
        public void rtk_bootloader(bool is_enter)
        {
            if (_hDevice == new IntPtr(0))
                throw new Exception("invalid device");
            if (_hDevice == INVALID_HANDLE_VALUE)
                throw new Exception("invalid device");

            byte[] isp = new byte[] { 0x06, 0x01, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] aud = new byte[] { 0x06, 0x08, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            string s_mode = (is_enter ? "Enter": "Exit") + "_bootloader";
            // Reset before sending, so an ACK that arrives before wait is reached is kept rather
            // than cleared.
            _rtk_ack.reset();
            byte[] buf = is_enter ? isp : aud;
            buf = Utils.fillData(buf, OutputReportLength, 0x00);
            bool ret = HID_WIN.HidD_SetOutputReport(_hDevice, buf, buf.Length);
            _log.log("HidD_SetOutputReport_"+ s_mode + "=" + ret);
            if (!ret) throw new Exception("HidD_SetOutputReport fail");

            _rtk_ack.wait(2000);
            if(_rtk_ack.IS_OK)
            {
                return;
            }
            else if(_rtk_ack.IS_ACK)
            {
                throw new Exception(s_mode + " response fail : " + (_rtk_ack.data != null ? BitConverter.ToString(_rtk_ack.data) : ""));
            }
            else
            {
                throw new Exception(s_mode + " : no_response");
            }
        }

        /// <summary>
        /// Frames the command as 06 04 03, a two-byte length in machine order, then the data,
        /// padded to OutputReportLength; on Windows a 3-byte command begins 06 04 03 03 00. It
        /// sends with one retry, waits up to 2000 ms for the ACK, then logs the frame and pulses
        /// _lockObjRx so rtk_RX_thread polls for reply data. Any failure calls close().
        /// </summary>
        private void rtk_write(byte[] ota_cmd,string cmd_name="")
        {
            try
            {
                if (_hDevice == new IntPtr(0))
                    throw new Exception("invalid HID device");
                if (_hDevice == INVALID_HANDLE_VALUE)
                    throw new Exception("invalid HID device");


                byte[] report_cmd = new byte[3] { 0x06, 0x04, 0x03 };
                UInt16 data_len = (UInt16)ota_cmd.Length;
                List<byte> lstData = new List<byte>();
                lstData.AddRange(report_cmd);
                lstData.AddRange(BitConverter.GetBytes(data_len));
                lstData.AddRange(ota_cmd);

                _rtk_ack.reset();
                byte[] buf = lstData.ToArray();

                // Clearing the flag first makes a poll running in rtk_RX_thread leave its loop, so
                // this thread can take the lock.
                _isRX_thread_loop = false;
                lock (_lock_obj_RX_thread_wait)
                {
                    // If no feature report has been read for over a second, pending input is
                    // drained first in polling-only mode, which returns at the first empty report.
                    // Data found during the drain still goes to onDataNotification.
                    if (DateTime.Now.Subtract(_dtLastRXTime).TotalSeconds > 1)
                    {
                        _log.log("pooling_start");
                        _isRX_thread_loop = true;
                        rtk_read_RX(true);
                    }
                    buf = Utils.fillData(buf, OutputReportLength, 0x00);
                    _log.log("[HID_TX]" + BitConverter.ToString(buf));
                    bool ret = HID_WIN.HidD_SetOutputReport(_hDevice, buf, buf.Length);
                    if (!ret)
                        ret = HID_WIN.HidD_SetOutputReport(_hDevice, buf, buf.Length);
                    _log.log("HidD_SetOutputReport=" + ret);
                    if (!ret)
                    {
                        throw new Exception("HidD_SetOutputReport fail");
                    }


                    // The wait runs inside the lock, so the RX thread cannot poll until the ACK
                    // arrives or 2000 ms pass.
                    _rtk_ack.wait(2000);
                    if (!_rtk_ack.IS_OK)
                    {
                        if (_rtk_ack.IS_ACK)
                        {
                            throw new Exception(cmd_name + " response fail : " + (_rtk_ack.data != null ? BitConverter.ToString(_rtk_ack.data) : ""));
                        }
                        else
                        {
                            throw new Exception(cmd_name + " : no_response");
                        }
                    }
                }

                if (_islogTxRx)
                {
                    lock (_listTxRx)
                    {
                        if (_listTxRx.Count > 0)
                            _listTxRx.Add("");
                        _listTxRx.Add(cmd_name);
                        _listTxRx.Add(">> " + BitConverter.ToString(buf).Replace("-", " "));
                    }
                }

                // Wakes rtk_RX_thread, now that the lock is free, to poll for the reply data.
                lock (_lockObjRx)
                {
                    System.Threading.Monitor.Pulse(_lockObjRx);
                }

            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("Win32Exception : " + ex2.Message);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close();
                throw new Exception("AccessViolationException : " + ex2.Message);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                close();
                throw new Exception("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Polls feature report 0x06 in 64-byte reads, retrying each failed read once. The last
        /// byte holds the data length and the data starts at byte 1; a last byte of 0x04 gives the
        /// four bytes at indexes 1 to 4. The loop ends when the flag clears, when a handler returns
        /// true, or when polling-only mode sees an empty report. Errors are logged; only an access
        /// violation also calls close().
        /// </summary>
        private void rtk_read_RX(bool is_pooling_only)
        {
            try
            {
                byte[] buf = null;
                DateTime dtStart = DateTime.Now;


                while (_isRX_thread_loop)
                {
                    buf = new byte[64];
                    buf[0] = (byte)0x06;
                    bool ret = HID_WIN.HidD_GetFeature(_hDevice, buf, buf.Length);
                    if (!ret)
                        ret = HID_WIN.HidD_GetFeature(_hDevice, buf, buf.Length);
                    int rx_len = buf[buf.Length - 1];
                    if (!ret)
                    {
                        throw new Exception("HidD_GetFeature fail");
                    }
                    _dtLastRXTime = DateTime.Now;
                    if (is_pooling_only && rx_len == 0)
                    {
                        return;
                    }

                    if (rx_len > 0)
                    {
                        _log.log("HidD_GetFeature=" + ret + ",rx_len=" + rx_len);
                        _log.log("[HID_RX]" + BitConverter.ToString(buf));
                        if (_islogTxRx)
                        {
                            lock (_listTxRx) _listTxRx.Add("<< " + BitConverter.ToString(buf).Replace("-", " "));
                        }
                        byte[] new_byte = new byte[rx_len];
                        Array.Copy(buf, 1, new_byte, 0, rx_len);
                        if (onDataNotification != null && onDataNotification.Invoke(new_byte))
                        {
                            break;
                        }
                    }

                    // Measured from the start of this call, so a device that keeps sending data
                    // that no handler accepts also ends the poll with an exception after 10
                    // seconds.
                    if (DateTime.Now.Subtract(dtStart).TotalSeconds > 10)
                    {
                        throw new Exception("HidD_GetFeature timeout");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex2)
            {
                _log.writeError(ex2);
            }
            catch (AccessViolationException ex2)
            {
                _log.writeError(ex2);
                close();
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
            }
        }

        /// <summary>
        /// Waits on _lockObjRx until rtk_write or close pulses it, or every 1000 ms while
        /// IsScanning is true, then polls with rtk_read_RX under _lock_obj_RX_thread_wait. Wait
        /// returns only for pulses sent while the thread is waiting, not for pulses sent while it
        /// is polling. The flag is rechecked after waking so that a close does not start one more
        /// poll.
        /// </summary>
        private void rtk_RX_thread()
        {
            try
            {
                _log.log("rtk_RX_thread.start");
                DateTime dt_log = DateTime.Now;
                while (_isRxRunning)
                {
                    DateTime n_now = DateTime.Now;
                    TimeSpan ts = n_now.Subtract(dt_log);
                    if (ts.TotalSeconds >= 1)
                    {
                        _log.log("rtk_RX_thread.....");
                        dt_log = DateTime.Now;
                    }
                    lock (_lockObjRx)
                    {
                        if (_isScanning)
                        {
                            System.Threading.Monitor.Wait(_lockObjRx, 1000);
                        }
                        else
                        {
                            System.Threading.Monitor.Wait(_lockObjRx);
                        }
                    }

                    if (_isRxRunning)
                    {
                        lock (_lock_obj_RX_thread_wait)
                        {
                            // Set true under the lock so this poll runs even if a writer cleared
                            // the flag earlier; a writer clearing it again ends the poll early.
                            _isRX_thread_loop = true;
                            rtk_read_RX(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
            }
            finally
            {
                _log.log("rtk_RX_thread.end");
            }
        }
        /// <summary>
        /// Shared ACK state: senders call reset, send, then wait, and ReadCompleted sets IS_ACK and
        /// IS_OK and pulses the object.
        /// </summary>
        public class RTK_HID_ACK
        {

            public bool IS_OK;

            public bool IS_ACK;
            public byte[] data;
            /// <summary>
            /// Must run before the command is sent; clearing afterwards could erase an ACK that had
            /// already arrived.
            /// </summary>
            public void reset()
            {
                IS_ACK = false;
                IS_OK = false;
                data = new byte[0];
            }

            /// <summary>
            /// Returns after a pulse or after timeout ms. Callers then check IS_OK and IS_ACK to
            /// tell success, rejection and timeout apart.
            /// </summary>
            public void wait(int timeout = 3000)
            {
                // Pulse is not remembered, so an ACK that arrives before Wait is entered would be
                // lost. Checking IS_ACK first skips the wait when the ACK has already come. The
                // reader sets IS_ACK and IS_OK under this lock, so both are seen together.
                lock ( this )
                {
                    if (IS_ACK == false)
                    {
                        System.Threading.Monitor.Wait(this, timeout);
                    }
                }
            }
        }
        #endregion


    }
}
