/*
 * Wraps TwsTester tooling in static helpers and exception types. AW_UTIL parses an image buffer
 * and reads the customer version of one image, selected by its ImageName member name. AW_LOG
 * forwards to the shared LogBinMsg logger. AW_HS_Oncall_Exception and AW_Abort_Exception are
 * caught by the AW_WIN_SPP update methods and turned into the return codes -7 and -5.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TwsTester;
using TwsTester.ota_rd;
using TwsTester.util.bth;

namespace VELROVIO
{
    /// <summary>
    /// Carries an optional AW_ErrorCode next to the message; the code-only constructor takes the
    /// code's name as the message.
    /// </summary>
    public class AW_Exception : System.Exception
    {
        /// <summary>
        /// Stays at the enum's default value when the message-only constructor is used, so
        /// ErrorCode alone cannot tell whether a code was given.
        /// </summary>
        private VELROVIO.AW_ErrorCode _errorCode;

        public AW_ErrorCode ErrorCode
        {
            get { return _errorCode; }
        }

        public AW_Exception(string msg) : base(msg)
        {

        }

        public AW_Exception(VELROVIO.AW_ErrorCode code) : base(code.ToString())
        {
            this._errorCode = code;
        }

        public AW_Exception(VELROVIO.AW_ErrorCode code, string msg) : base(msg)
        {
            this._errorCode = code;
        }

        public override string Message
        { 
            get
            {
                if (base.Message == null)
                {
                    return _errorCode.ToString();
                }
                else
                {
                    return base.Message;
                }
            }
        }

    }

    public class AW_UTIL
    {
        /// <summary>
        /// Delegates to Utils.formBatch with its third argument always false; each inner list is
        /// one batch of buf.
        /// </summary>
        public static List<List<byte>> formBatch(byte[] buf, int batch_size)
        {

            return Utils.formBatch(buf, batch_size, false);
        }

        public static string AW_GET_IMAGE_CUST_VERSION(byte[] buf, string name)
        {

            // Enum.Parse is case-sensitive here and throws ArgumentException when name is not a
            // member of ImageName, before any parsing of buf.
            FileSystemTable.ImageName image = (FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name);

            ReadImageFile rif = new ReadImageFile(buf, true);
            ReadImageFile.ImageInfo ii = rif.getImageInfo(image);
            if (ii != null)
            {
                // Returns the empty string below when the image is absent, so callers can tell
                // "missing" from a real version text.
                return Utils.uintToVersionText(ii.customer_version);
            }
            return "";

        }

        public static UInt32 AW_GET_IMAGE_CUST_VERSION_UINT(byte[] buf, string name)
        {

            FileSystemTable.ImageName image = (FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name);

            ReadImageFile rif = new ReadImageFile(buf, true);
            ReadImageFile.ImageInfo ii = rif.getImageInfo(image);
            if (ii != null)
            {
                return ii.customer_version;
            }
            // Zero means the image was absent, so a stored customer version of 0 cannot be told
            // apart from a missing image.
            return 0;

        }

        public static byte[] fromStr(string str)
        {
            return Utils.fromStr(str);
        }

    }

    public class AW_LOG
    {
        /// <summary>
        /// One logger instance, fetched once when the type is initialised and shared by every
        /// static call below.
        /// </summary>
        private static LogBinMsg _log = LogBinMsg.getLog();

        /// <summary>
        /// Set-only. It writes the global LogBinMsg flag, so it also switches logging for
        /// AW_WIN_SPP and any other LogBinMsg user.
        /// </summary>
        public static bool DisableLog
        {
            set
            {
                LogBinMsg.DisableLog = value;
            }
        }

        public static void log(string msg)
        {
            _log.log(msg);
        }

        public static void exception(Exception ex)
        {
            _log.writeError(ex);
        }

    }

    public class AW_HS_Oncall_Exception : System.Exception
    {
        public AW_HS_Oncall_Exception(string msg) : base(msg)
        {

        }
    }

    public class AW_Abort_Exception : System.Exception
    {
        public AW_Abort_Exception(string msg) : base(msg)
        {

        }
    }

}
