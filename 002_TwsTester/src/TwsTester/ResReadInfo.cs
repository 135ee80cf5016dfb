/*
 * Holds one expected reply and lets a command thread block until it arrives. The receiving side
 * calls the internal isOK with each batch of frames; the first frame whose bytes at the match_seq
 * positions equal match_data is stored in result, IS_OK is set and the parser pulses this object.
 * The public checkers all wait on this same monitor with the same double-checked pattern, then
 * read command-specific status bytes from result. DefaultTimeout, when larger than the requested
 * timeout, lengthens the wait in most checkers.
 */
using System;
using System.Collections.Generic;

using System.Linq ;
using System.Threading ;

using DorriLia ;
using VELROVIO ;

using TwsTester ;
namespace TwsTester
{
    // 如果需要  外面循环监听 监听这些对象里数据变化来识别返回的命令
    //，否则一直在后台吃数据
    public class ResReadInfo
    {
        /// <summary>
        /// Creation time; the parser drops the matcher without a pulse once 20000 ms have passed
        /// since it.
        /// </summary>
        public DateTime start = DateTime.Now;
        /// <summary>
        /// Parallel arrays: match_seq[i] is a frame index that must hold match_data[i]; both must
        /// be non-empty and of equal length or nothing matches.
        /// </summary>
        public int[] match_seq = new int[] { };
        public byte[]   match_data= new byte[] { };
        /// <summary>
        /// The matched frame with its header, so status bytes are read from index 12 on.
        /// </summary>
        public byte[] result = new byte[] { };

        /// <summary>
        /// IS_OK means a frame matched; RES_OK is set by some checkers from the reply's status byte
        /// and is separate from their return value.
        /// </summary>
        public bool IS_OK = false;
        public bool RES_OK = false;

        /// <summary>
        /// Minimum wait in milliseconds; -1 leaves each call's timeout as given.
        /// </summary>
        public static int DefaultTimeout = -1;

        /// <summary>
        /// Returns the matched frame from byte 10 on, command type first; for example a 16-byte
        /// result yields 6 bytes. Null when the result is missing or 10 bytes or shorter.
        /// </summary>
        public byte[] getData()
        {
            if(result == null || result.Length <= 10 )
            {
                return null;
            }
            byte[] data = new byte[result.Length - 10];
            Array.Copy(result , 10 , data , 0 , data.Length );
            return data;
        }


        /// <summary>
        /// Waits for the reply and returns whether one came; the status from byte 12 is only
        /// published in RES_OK.
        /// </summary>
        public bool isLinkQuality_OK ( int timeout=3000)
        {
            if(DefaultTimeout > timeout )
            {
                timeout = DefaultTimeout;
            }
            // IS_OK is checked again under the lock: a reply matched before it is not waited for.
            if(IS_OK == false )
            {
                lock(this)
                {

                    if (IS_OK == false)
                    {
                        // Wait releases the lock while blocked and returns on a pulse or on
                        // timeout, which is why IS_OK is tested again afterwards.
                        Monitor.Wait(this, timeout);
                    }
                }

            }
            if(IS_OK == false )
            {
                return false;
            }

            if(result.Length >= 13 )
            {
                RES_OK  =  result[12] == 0;
            }
            return IS_OK ;
        }

        /// <summary>
        /// Like isLinkQuality_OK, but reads its status from byte 13 and does not apply
        /// DefaultTimeout.
        /// </summary>
        public bool isHA_event_OK(int timeout = 3000)
        {
            if (IS_OK == false)
            {
                lock (this)
                {

                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }

            }
            if (IS_OK == false)
            {
                return false;
            }

            if (result.Length >= 14)
            {
                RES_OK = result[13] == 0;
            }
            return IS_OK;
        }

        /// <summary>
        /// Same wait as isLinkQuality_OK; the byte 12 status only reaches RES_OK.
        /// </summary>
        public bool isHA_OK(int timeout = 3000)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }
            if (IS_OK == false)
            {
                lock (this)
                {

                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }

            }
            if (IS_OK == false)
            {
                return false;
            }

            if (result.Length >= 13)
            {
                RES_OK = result[12] == 0;
            }
            return IS_OK; 
        }



        /// <summary>
        /// Same wait and byte 12 status as isHA_OK.
        /// </summary>
        public bool isFG_TEST_OK (int timeout = 3000)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }
            if (IS_OK == false)
            {
                lock (this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if (IS_OK == false)
            {
                return false;
            }

            if (result.Length >= 13)
            {
                RES_OK = result[12] == 0;
            }
            return IS_OK ; 
        
        }
        


        /// <summary>
        /// Unlike the checkers above, the return value is the status itself: true only when a reply
        /// came, has at least 13 bytes and byte 12 is 0.
        /// </summary>
        public bool isTouchCmdOK(int timeout = 3000)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }
            if(IS_OK == false)
            {
                lock(this )
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if(IS_OK == false )
            {
                return false;
            }

            if (result.Length < 13)
            {
                return false;
            }

            // Byte 11 is the command's sequence; the status follows it in byte 12.
            return result[12] == 0x00;
        }

        /// <summary>
        /// Accepts only a reply that echoes debug_cmd in byte 12 and has status 0 in byte 13; a
        /// timeout, a short frame or any mismatch gives false.
        /// </summary>
        public bool isCT03DebugOK( byte debug_cmd , int timeout = 3000)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }

            if (IS_OK == false)
            {
                lock (this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if (IS_OK == false)
            {
                return false;
            }

            if (result.Length < 14)
            {
                return false;
            }

            if( result[12] != debug_cmd )
            {
                return false;
            }
            if( result[13] != 0 )
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Does not apply DefaultTimeout. Requires command type 0x0f at byte 10, the echoed cmd_id
        /// at byte 12 and status 0 at byte 13.
        /// </summary>
        public bool isRFTestOK( byte cmd_id , int timeout = 3000 )
        {
            if(IS_OK == false)
            {
                lock(this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this,timeout);
                    }
                }
            }
            if(IS_OK == false)
            {
                return false ;
            }


            if (result.Length < 14)
            {
                return false;
            }

            if( result[10] != 0x0f)
            {
                return false;
            }

            if( result[12] != cmd_id)
            {
                return false;
            }
            if( result[13] != 0 )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Success needs all four status bytes, 12 through 15, to be zero.
        /// </summary>
        public bool isDSPQueryOK(int timeout = 3000)
        {
            if(DefaultTimeout > timeout )
            {
                timeout = DefaultTimeout;
            }
            if(IS_OK == false )
            {
                lock(this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if(IS_OK == false)
            {
                return false;
            }

            if(result.Length < 16 )
            {
                return false ;
            }

            if( result[12]  != 0 )
            {
                return false;
            }
            if (result[13] != 0)
            {
                return false;
            }
            if (result[14] != 0)
            {
                return false;
            }
            if (result[15] != 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Default wait is 3500 ms; a missing reply throws instead of returning false, and success
        /// means the 32-bit value at bytes 12–15 is 0.
        /// </summary>
        public bool isDSPCmdOK(int timeout = 3500)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }
            if (IS_OK == false)
            {
                lock (this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if (IS_OK == false)
            {
                throw new Exception("No Response");
            }

            if (result.Length < 16)
            {
                return false;
            }

            return BitConverter.ToUInt32(result, 12) == 0;
        }

        /// <summary>
        /// Throws on no reply or on a reply under 15 bytes; otherwise byte 14 is the status.
        /// </summary>
        public bool isMMICmdOK(int timeout = 3000)
        {
            if (DefaultTimeout > timeout)
            {
                timeout = DefaultTimeout;
            }



            if (IS_OK == false)
            {
                lock (this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                }
            }
            if (IS_OK == false)
            {
                throw new Exception("no_response");
            }

            if (result.Length < 15)
            {
                throw new Exception("no_response_length_not_enough");
            }

            return result[14] == 0x00;
        }
        /// <summary>
        /// Status byte 12: 0 or 1 count as success and set RES_OK; 0xfd always throws
        /// AW_HS_Oncall_Exception; any other value returns false, or throws with the value in hex
        /// when is_response_fail_exception is true, so 0x2 gives "Response Fail (0x2)". A timeout
        /// or a frame under 13 bytes returns false.
        /// </summary>
        public bool isOTACmdOK(int timeout = 3000,bool is_response_fail_exception = false )
        {
            if(DefaultTimeout > timeout )
            {
                timeout = DefaultTimeout;
            }
            if(IS_OK == false )
            {
                lock(this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this , timeout);
                    }
                }
            }
            if(IS_OK == false )
            {
                return  false; 
            }

            if(result.Length < 13 )
            {
                return false;
            }
            if(result[12] == 0xfd)
            {
                throw new AW_HS_Oncall_Exception("");
            }

            if( result[12] != 0 && result[12] != 1 )
            {
                if(is_response_fail_exception)
                {
                    throw new Exception("Response Fail (0x" + result[12].ToString("X") + ")");
                }
                return false;
            }


            RES_OK =  true;
            return true;

        }
        /// <summary>
        /// Only waits for a match and checks no status byte.
        /// </summary>
        public bool isOK( int timeout = 3000 )
        {
            if(DefaultTimeout > timeout )
            {
                timeout = DefaultTimeout;
            }
            if (IS_OK == false)
            {
                lock (this)
                {
                    if (IS_OK == false)
                    {
                        Monitor.Wait(this, timeout);
                    }
                    return IS_OK;
                }
            }
            return IS_OK;
        }



        /// <summary>
        /// Called by the parser for each batch; sets result and IS_OK on the first matching frame
        /// and returns IS_OK, which stays true once set.
        /// </summary>
        internal bool isOK(List<byte[]> listB)
        {
            if(match_seq == null )
            {
                return false;
            }
            if (match_data == null)
            {
                return false;
            }
            if(match_seq.Length == 0 )
            {
                return false;
            }
            if(match_data.Length == 0 )
            {
                return false;
            }
            if (match_seq.Length != match_data.Length)
            {
                return false;
            }

            // Frames too short for the highest index are skipped; with match_seq {0, 1, 2, 10}, a
            // frame needs at least 11 bytes.
            int max_seq = match_seq.Max();
            foreach (byte[] d in listB)
            {
                if (d == null)
                {
                    continue;
                }
                if (d.Length <= max_seq)
                {
                    continue;
                }
                bool isOK = true;
                for (int i = 0; i < match_seq.Length; i++)
                {
                    int index = match_seq[i];
                    byte b = match_data[i];

                    // A mismatch at any index rejects the frame; the remaining indices are still
                    // compared but cannot change that.
                    if (d[index] != b)
                    {
                        isOK = false;
                    }
                }
                if (isOK == true)
                {

                    result = d;
                    IS_OK = true;
                    break;
                }
            }
            return IS_OK;
        }

    }
}
