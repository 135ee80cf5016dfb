/*
 * Splits a raw byte stream from the device into frames and turns them into ResMessage objects.
 * Each frame is a 10-byte header that starts with 0x50 0x49 and carries its payload length in
 * bytes 8–9. Callers push received bytes with addBuf and then call readNextMsg, which pulls
 * complete frames through readNext and fetchNext, ticks off pending transmit entries, wakes
 * threads waiting on registered ResReadInfo matchers, collects tracer text and counts OTA replies.
 * Fixed-format log frames are rendered to text through an optional TracerDatabase loaded by
 * loadTracerDatabaes. The byte buffer, the last sequence number and the matcher list are shared
 * state that clearBuf resets together.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;

using System.Linq;

using DorriLia;

using VELROVIO ;

namespace TwsTester
{
    public class ResBinParser
    {
        /// <summary>
        /// A null or empty path unloads the database, so printf then returns null and every
        /// fixed-format log frame is reported as not found in the tracer database.
        /// </summary>
        public void loadTracerDatabaes(string fn)
        {

            if(fn != null && fn.Length > 0 )
            {
                _tdb = new TracerDatabase(fn);
                _tdb.setLog(_log);
                Console.WriteLine("loadTracerDatabaes=" + fn);
            }else
            {
                _tdb = null;
            }
        }
        /// <summary>
        /// Decodes a 30-byte fixed-format log payload: a 32-bit format reference at offset 2, then
        /// six 32-bit arguments at offsets 6, 10, 14, 18, 22 and 26 (6 + 5 × 4 = 26, ending at byte
        /// 30). Returns a copy of the message with event_type 2 and the formatted text, or null
        /// when no database is loaded, the data is missing or the wrong size, or the database
        /// yields no text.
        /// </summary>
        ResMessage printf(ResMessage rm )
        {
            if(_tdb == null)
            {
                return null;
            }
            byte[] data = rm.getData();
            if(data == null )
            {
                return null;
            }
            if(data.Length != 30 )
            {
                _log.log("MCU_log_in_fixed_format length_error");
                return null;
            }
            UInt32 ul_ptr = BitConverter.ToUInt32(data, 2);
            List<byte[]> listB = new List<byte[]>();
            // Each argument is re-encoded as its own 4-byte array, kept in payload order.
            for(int i = 0; i < 6 ;i++ )
            {

                int n = 6 + i * 4;
                byte[] b = BitConverter.GetBytes(BitConverter.ToUInt32(data, n));
                listB.Add(b);
            }
            string msg = _tdb.printf(ul_ptr, listB.ToArray());
            if(msg == null)
            {
                return null;
            }
            ResMessage rt = rm.copy();
            // Type 2 is the plain-text event type; readNextMsg copies it back into the frame
            // header so the decoded line shows as text.
            rt.event_type = 2;
            rt.msg = msg;
            return rt;
        }


        /// <summary>
        /// Text collected from tracer replies since IsTracerCmd was last set to true; empty while
        /// collection is off.
        /// </summary>
        public string TracerResponse
        {
            get
            {
                if(_sbTracerRes == null)
                {
                    return "";
                }
                return _sbTracerRes.ToString();
            }
        }

        public bool IsTracerCmd
        {
            get
            {
                return _isTracerCmd;
            }
            // Setting true starts a fresh buffer and drops any earlier text; setting false
            // discards the buffer, so TracerResponse must be read before collection is turned off.
            set
            {
                _isTracerCmd = value;
                if(value)
                {
                    _sbTracerRes = new System.Text.StringBuilder();
                }else
                {
                    _sbTracerRes = null;
                }

            }

        }


        public bool IsCountResponseOTA
        {
            get
            {
                return _isCountResponseOTA;
            }
            // Any assignment, true or false, resets the count to zero.
            set
            {
                _isCountResponseOTA = value;
                _countResponseOTA = 0;
            }
        }
        public int CountResponesOTA
        {
            get
            {
                return _countResponseOTA;
            }
        }
        /// <summary>
        /// Left at its default 0, so fragment flag bits 00 decode as a middle fragment.
        /// </summary>
        byte fflag_middle_fragments;
        public void setLog(LogBinMsg log)
        {
            _log = log;
        }
        LogBinMsg _log ;
        bool _isCountResponseOTA = false;
        int _countResponseOTA = 0;
        bool _isTracerCmd = false;
        StringBuilder _sbTracerRes = null;
        TracerDatabase _tdb = null;

        /// <summary>
        /// Shorthands that register a matcher for command types 4, 6 and 7 at header byte 10.
        /// </summary>
        public ResReadInfo addRRI_DSP()
        {
            return addRRI(4);
        }
        public ResReadInfo addRRI_OTA()
        {
            return addRRI(6);
        }
        public ResReadInfo addRRI_MMI()
        {
            return addRRI(7);
        }


        /// <summary>
        /// The touch command ID is used directly as the command type at byte 10.
        /// </summary>
        public ResReadInfo addRRI_TOUCH( byte cmd_id )
        {
            return addRRI(cmd_id);
        }

        // 增加的数据接收配置
        public ResReadInfo addRRI(byte command_type, byte transmission)
        {
            ResReadInfo rt = new ResReadInfo();
            rt.match_seq = new int[] { 0, 1, 2, 10, 11 };
            rt.match_data = new byte[] { 0x50, 0x49, 0x01, command_type , transmission };

            // Registration locks the parser because checkResReturn walks and prunes the same list
            // under that lock.
            lock (this)
            {
                _listRRI.Add(rt);
            }

            return rt;
        }
        /// <summary>
        /// Same without the byte 11 check, so any reply for the command type matches; for example
        /// addRRI(7) matches the first 0x50 0x49 0x01 frame whose byte 10 is 7.
        /// </summary>
        public ResReadInfo addRRI(byte command_type)
        {
            ResReadInfo rt = new ResReadInfo();
            rt.match_seq = new int[] { 0, 1, 2, 10 };
            rt.match_data = new byte[] { 0x50, 0x49, 0x01, command_type };

            lock (this)
            {
                _listRRI.Add(rt);
            }

            return rt;
        }


        public void addRRI(  ResReadInfo rri )
        {
            lock (this)
            {
                _listRRI.Add(rri);
            }
        }


        /// <summary>
        /// Received bytes not yet cut into frames; fetchNext consumes from the front and leaves
        /// partial frames for a later call.
        /// </summary>
        List<byte> _listBuf = new List<byte>();



        /// <summary>
        /// Header byte 3 packs a 6-bit sequence number in its low bits (0–63) with a 2-bit fragment
        /// flag in its top bits: 11 single frame, 10 first fragment, 01 last fragment.
        /// </summary>
        byte mask_sn = 0x3f;
        byte mask_fflag = 0xc0;
        byte fflag_single_frame = 0xc0;
        byte fflag_first_fragment = 0x80;
        byte fflag_last_fragment = 0x40;


        public void addBuf(byte[] buf)
        {
            _listBuf.AddRange(buf);
        }
        /// <summary>
        /// Resets all parser state; matchers removed here are never pulsed, so a thread waiting on
        /// one returns only when its own timeout runs out.
        /// </summary>
        public void clearBuf()
        {
            _listBuf.Clear();
            _pre_sequence_number = -1;
            _listRRI.Clear();
        }

        /// <summary>
        /// Logs the whole pending buffer as hex whenever a log is set, then returns its length.
        /// </summary>
        public int getBufCount()
        {
            if (_log != null)  // 20130411 AW_TOOL 记录更详细log
            {
                _log.log("buf_data=" + BitConverter.ToString(_listBuf.ToArray()));
            }

            return _listBuf.Count;
        }

        List<ResReadInfo> _listRRI = new List<ResReadInfo>();

        /// <summary>
        /// A tracer reply is a response frame (byte 2 = 0x01) for command type 2 with text after
        /// the 12-byte head; frames of 12 bytes or fewer carry no text and are rejected.
        /// </summary>
        bool isTracerRes(byte[] buf)
        {
            if(buf == null)
            {
                return false;
            }
            if(buf.Length <= 12 )
            {
                return false;
            }
            if (buf[0] == 0x50 && buf[1] == 0x49 && buf[2] == 0x01 && buf[10] == 2 )
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// An OTA reply is counted only with command type 6 at byte 10 and status 0 at byte 12, so
        /// at least 13 bytes are needed.
        /// </summary>
        bool isOTA(byte[] buf)
        {
            if(buf == null)
            {
                return false;
            }
            if(buf.Length < 13 )
            {
                return false;
            }



            if (buf[0] == 0x50 && buf[1] == 0x49 && buf[2] == 0x01 && buf[10] == 6 && buf[12] == 0)
            {
                return true;
            }
            return false;
        }

        internal List<byte[]> _listFrameTrx = new List<byte[]>();

        /// <summary>
        /// Only while OTA counting is on, each received frame acknowledges one pending transmit
        /// entry: the low 7 bits of its byte 11 are compared with byte 3 of the entries in
        /// _listFrameTrx, searching from the newest, and only the first match is removed. For
        /// example byte 11 = 0x85 gives ack 0x05, which removes the latest entry whose byte 3 is
        /// 0x05.
        /// </summary>
        void checkRxFrame( List<byte[]> listB )
        {
            if(_isCountResponseOTA == false)
            {
                return;
            }
            lock (_listFrameTrx)
            {
                foreach (byte[] buf in listB)
                {
                    // 通用的检查 收到可能不是自己想要的帧 先就这样了
                    if (buf.Length >= 13)
                    {
                        if (buf[0] == 0x50 && buf[1] == 0x49 && buf[2] == 0x01)
                        {
                            byte ack_flag = (byte)(buf[11] & 0x7f);
                            for (int i = (_listFrameTrx.Count - 1); i >= 0; i--)
                            {
                                if(_listFrameTrx[i][3] == ack_flag) // OK remove it 
                                {
                                    _listFrameTrx.RemoveAt(i);
                                    if (DeviceObj.HAS_LOG_MORE_FRAME)
                                    {
                                        _log.log("remove_trx=0x" + ack_flag.ToString("X").PadLeft(2, '0'));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }



        }

        /// <summary>
        /// Runs the side effects for one batch of frames and returns true if at least one
        /// registered matcher was satisfied and pulsed.
        /// </summary>
        bool checkResReturn(List<byte[]> listB)
        {
            bool hasPulse = false;
            if (_isTracerCmd)
            {
                foreach (byte[] buf in listB)
                {
                    if (isTracerRes(buf))
                    {
                        string res = Encoding.ASCII.GetString(buf, 12, buf.Length - 12);
                        _sbTracerRes.Append(res);
                    }
                }
            }
            // The flag is read once up front so the whole batch is counted, or not, under the same
            // setting.
            bool isCountOTA = _isCountResponseOTA;
            if (_listRRI.Count > 0)
            {
                lock (this)
                {
                    List<ResReadInfo> listDone = new List<ResReadInfo>();
                    foreach (ResReadInfo rri in _listRRI)
                    {
                        if (rri.isOK(listB))
                        {
                            // The waiting thread blocks in Monitor.Wait on the ResReadInfo itself,
                            // so the pulse has to be sent while holding that object's lock.
                            lock (rri)
                            {
                                Monitor.Pulse(rri);
                                listDone.Add(rri);
                            }
                            hasPulse = true;
                        }
                        else if (DateTime.Now.Subtract(rri.start).TotalMilliseconds >= 20000)
                        {
                            // Matchers unanswered 20000 ms after creation are dropped without a
                            // pulse; their waiters depend on their own timeout.
                            listDone.Add(rri);
                        }
                    }
                    // Removal is done after the loop because changing _listRRI inside the foreach
                    // would throw.
                    foreach (ResReadInfo rri in listDone)
                    {
                        _listRRI.Remove(rri);
                    }
                }
            }
            if (isCountOTA)
            {
                foreach (byte[] buf in listB)
                {
                    if (isOTA(buf))
                    {
                        _countResponseOTA++;
                    }
                }
            }
            return hasPulse;
        }

        /// <summary>
        /// Turns all complete frames in the buffer into messages, in arrival order. hasPulse is
        /// only written when at least one frame was read; with none, it keeps the caller's value.
        /// </summary>
        public List<ResMessage>  readNextMsg(ref bool hasPulse)
        {
            List<ResMessage> listOut = new List<ResMessage>();

            List<byte[]> listB = readNext();
            if (listB.Count == 0)
            {
                return listOut;
            }

            
            // Acknowledgement and matcher checks see the raw frames before any message is built
            // from them.
            checkRxFrame(listB);



            hasPulse = checkResReturn(listB);

            foreach (byte[] data in listB)
            {
                ResMessage rm = new ResMessage();
                // Frames shorter than the 12-byte head become hex-only messages with no header
                // fields set.
                if (data.Length < 12)
                {
                    rm.msg = BitConverter.ToString(data);
                    listOut.Add(rm);
                    continue;
                }
                byte[] head = new byte[12];
                byte[] tail = new byte[data.Length - 12];
                Array.Copy(data, 0, head, 0, 12);
                Array.Copy(data, 12, tail, 0, tail.Length);
                rm.raw_data = data;
                rm.header = BitConverter.ToString(head);
                // The head is split as byte 2 event type, byte 3 sequence and fragment flag, byte
                // 10 task, byte 11 task level; the payload starts at byte 12.
                rm.event_type = head[2];
                rm.task = head[10];
                rm.task_level = head[11];

                byte sn = head[3];
                rm.sequence_number = (byte)(sn & mask_sn);
                // Example: sn = 0x85 gives sequence 5 and flag 0x80, a first fragment; sn = 0xC0
                // gives sequence 0 and a single frame.
                byte fflag = (byte)(sn & mask_fflag);
                if (fflag == fflag_single_frame)
                    rm.ffalg = FrameFlag.single_frame;
                else if (fflag == fflag_first_fragment)
                    rm.ffalg = FrameFlag.first_fragment;
                else if (fflag == fflag_last_fragment)
                    rm.ffalg = FrameFlag.last_fragment;
                else if (fflag == fflag_middle_fragments)
                    rm.ffalg = FrameFlag.middle_fragments;


                // Event type 7 carries a status report decoded from the whole frame; two of its
                // states add a second decode for profile or full state details.
                if (rm.event_type == 7 ) // 将状态汇报枚举出来
                {
                    rm.state = TwsTester.enum_struct.MMI_CALLBACK_STATE.toMMIState(rm.raw_data);

                    if( rm.state == MMI_P2P_STATE.PROFILE_UPDATE )
                    {

                        rm.state_profile = TwsTester.enum_struct.MMI_CALLBACK_STATE.getProfileState(rm.raw_data);
                    }else if (rm.state == MMI_P2P_STATE.TR_ALL_STATE)
                    {
                        rm.state_all_279 = TwsTester.enum_struct.MMI_CALLBACK_STATE.toMMIState_279_all(rm.raw_data);
                    }

                }


                if (rm.event_type == 2)
                {
                    rm.msg = Encoding.ASCII.GetString(tail).Trim();
                }
                else if (rm.event_type == 0)
                {
                    rm.msg_fixed_log = BitConverter.ToString(tail);
                    // On success the message becomes text (type 2) and byte 2 of the head copy is
                    // rewritten, so the header string shows the new type; the payload hex stays in
                    // msg_fixed_log.
                    ResMessage rmLog = printf(rm);
                    if (rmLog != null)
                    {
                        rm.event_type = rmLog.event_type;
                        rm.msg = rmLog.msg;
                        head[2] = rm.event_type;
                        rm.header = BitConverter.ToString(head);
                    }
                    else
                    {
                        // Logs the database cannot decode are also shown as text, prefixed with a
                        // marker and followed by the payload hex.
                        rm.event_type = 2;
                        rm.msg = "[NOT_IN_TRACER_DATABASE]" + rm.msg_fixed_log;
                    }

                }
                else
                {
                    rm.msg = BitConverter.ToString(tail);

                    if(rm.event_type == 7 )
                    {
                         rm.msg = rm.msg + " MMI_STATE[" + TwsTester.enum_struct.MMI_CALLBACK_STATE.getStateText(rm) + "]";
                    }
                }
                // Type 0 messages have become type 2 by now, so this check covers every text and
                // log frame. The 6-bit sequence wraps from 63 to 0: previous 62 with current 0, or
                // previous 5 with current 7, reports a gap; the first such frame after clearBuf
                // (previous -1) never does.
                if (rm.event_type == 2 || rm.event_type == 0)
                {
                    bool isMissData = false;
                    if (_pre_sequence_number != -1)
                    {
                        if (rm.sequence_number == 0)
                        {
                            isMissData = _pre_sequence_number != 63;
                        }
                        else
                        {
                            isMissData = (rm.sequence_number - _pre_sequence_number) != 1;
                        }

                    }
                    _pre_sequence_number = rm.sequence_number;
                    if (isMissData)
                    {
                        // The marker goes in before the frame that revealed the gap and reuses its
                        // header.
                        ResMessage missData = new ResMessage();
                        missData.event_type = 2;
                        missData.msg = "miss_data";
                        missData.header = rm.header;
                        listOut.Add(missData);
                    }


                }

                listOut.Add(rm);


            }
            return listOut;
        }

        int _pre_sequence_number = -1;

        /// <summary>
        /// Drains fetchNext until it returns null, so incomplete bytes stay buffered for the next
        /// call.
        /// </summary>
        public List<byte[]> readNext()
        {

            List<byte[]> listOut = new List<byte[]>();

            while (_listBuf.Count > 0)
            {
                byte[] f = fetchNext();
                if (f == null)
                {
                    break;
                }
                listOut.Add(f);
                // With extended logging on, a frame identical to the one before it is logged as a
                // repeat; _pre_buf is only tracked while that setting is on.
                if (DeviceObj.HAS_LOG_MORE_FRAME == true)
                {
                    if (_pre_buf != null && Utils.isSame(f, _pre_buf) == true)
                    {
                        _log.log("response_repeat=" + BitConverter.ToString(f));
                    }
                    _pre_buf = f;
                }


            }

            return listOut;

        }
        byte[] _pre_buf = null;

        /// <summary>
        /// Returns one complete frame from the front of the buffer, or null. A frame is the 10-byte
        /// header plus the payload length held in bytes 8–9, so at least 10 bytes must be present
        /// before the length can be read.
        /// </summary>
        byte[] fetchNext()
        {

            if (_listBuf.Count < 10)
            {
                return null;
            }



            // 找出一个完整PackageID 否则 跳过错误数据 直到找到一个 PI 开头 并且长度足够返回一个完整命令
            if (_listBuf[0] != 0x50 || _listBuf[1] != 0x49)
            {

                int nPI = _listBuf.Count;

                // 从头开始找 PI(0x50 0x49) 找不到就返回所有
                for (int i = 0; i < (_listBuf.Count - 1); i++)
                {
                    if (_listBuf[i] == 0x50 && _listBuf[i + 1] == 0x49)
                    {
                        nPI = i;  // 找到了 到这里~1 
                        break;
                    }

                }

                // 如果不是找到了一个P 尝试保存最后一个P
                // 因为可能是 1111 50 49开头 如果不保存下次会眼睁睁错过
                if (nPI == _listBuf.Count && _listBuf[_listBuf.Count - 1] == 0x50)
                {
                    nPI = _listBuf.Count - 1;
                }



                // Requires setLog to have been called first: the discarded bytes are logged as
                // hex.
                _log.log("[ERROR1]" + BitConverter.ToString(_listBuf.GetRange(0, nPI).ToArray()));


                // After this the buffer starts with 0x50 0x49, holds just a trailing 0x50, or is
                // empty.
                _listBuf.RemoveRange(0, nPI);
            }

            // 尝试重新找
            if (_listBuf.Count < 10)
            {
                // A resync can leave too few bytes for a header; they wait for more data.
                return null;
            }

            // Bytes 8–9 give the payload length, read with BitConverter in the machine's byte
            // order.
            ushort len = BitConverter.ToUInt16(_listBuf.GetRange(8, 2).ToArray(), 0);

            // A length over 1024 means the header is bad. Only those 10 bytes are dropped, and the
            // search for a new 0x50 0x49 marker starts again at once.
            if (len > 1024)
            {
                _log.log("[ERROR2]" + BitConverter.ToString(_listBuf.GetRange(0, 10).ToArray()));
                _listBuf.RemoveRange(0, 10);
                return fetchNext();
            }


            // Example: length bytes 05 00 give 5, so the frame is 15 bytes; with only 12 bytes
            // buffered, null is returned and nothing is removed.
            len += 10;
            if (_listBuf.Count >= len)
            {
                byte[] f = _listBuf.GetRange(0, len).ToArray();
                _listBuf.RemoveRange(0, len);
                return f;
            }


            return null;

        }


    }





}
