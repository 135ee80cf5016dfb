using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TwsTester
{
    /// <summary>
    /// File log under the "log" folder beside the program. Text lines (log, writeText and errors)
    /// go to a .txt file. Received raw bytes and HCI frames go to binary files, and fixed-format
    /// log lines and DSP trace text to text files of their own; with IsSplitLogFile off, all of
    /// them go into the text log instead, binary data as hex. Files are opened on first write.
    /// </summary>
    public class LogBinMsg
    {
        private const string TEXT = ".txt";
        private const string RAW = "_raw.bin";
        private const string HCI = "_hci.bin";
        private const string FIXED = "_fixed.txt";
        private const string DSP = "_dsp.txt";

        private static readonly LogBinMsg _default = new LogBinMsg("TwsTester", null, false);

        public static bool DisableLog { get; set; }

        public static bool IsSplitLogFile { get; set; } = true;

        private static string LogFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"); }
        }

        private readonly string _baseName;
        private readonly bool _isLogFixedLogRawData;
        private string _suffix = "";
        private string _textFilename;
        private readonly Dictionary<string, FileStream> _files = new Dictionary<string, FileStream>();

        /// <summary>
        /// The process-wide log.
        /// </summary>
        public static LogBinMsg getLog()
        {
            return _default;
        }

        /// <summary>
        /// A log of its own for one port, named after the port, the device and the time it was made.
        /// </summary>
        public LogBinMsg(string portname, string devName, bool isLogFixedLogRawData)
        {
            StringBuilder name = new StringBuilder(portname);
            if (!string.IsNullOrEmpty(devName))
            {
                name.Append("_").Append(devName);
            }
            name.Append("_").Append(DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name.Replace(c, '_');
            }
            _baseName = name.ToString();
            _isLogFixedLogRawData = isLogFixedLogRawData;
        }

        private string TextFilePath
        {
            get { return _textFilename != null ? Path.Combine(LogFolder, _textFilename) : filePath(TEXT); }
        }

        private string filePath(string kind)
        {
            return Path.Combine(LogFolder, _baseName + _suffix + kind);
        }

        private void write(string kind, byte[] data)
        {
            if (DisableLog)
            {
                return;
            }
            lock (_files)
            {
                if (!_files.TryGetValue(kind, out FileStream fs))
                {
                    Directory.CreateDirectory(LogFolder);
                    fs = new FileStream(kind == TEXT ? TextFilePath : filePath(kind), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _files[kind] = fs;
                }
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }

        private void writeLine(string kind, string line)
        {
            if (!IsSplitLogFile && kind != TEXT)
            {
                line = "[" + kind.TrimStart('_').Split('.')[0].ToUpper() + "] " + line;
                kind = TEXT;
            }
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + line + Environment.NewLine;
            write(kind, Encoding.UTF8.GetBytes(text));
        }

        private void writeBinary(string kind, byte[] data)
        {
            if (!IsSplitLogFile)
            {
                writeLine(kind, BitConverter.ToString(data));
                return;
            }
            write(kind, data);
        }

        public void log(string msg)
        {
            writeLine(TEXT, msg);
        }

        public void writeText(string msg)
        {
            writeLine(TEXT, msg);
        }

        public void writeError(string msg)
        {
            writeLine(TEXT, "[ERROR] " + msg);
        }

        public void writeError(Exception ex)
        {
            writeLine(TEXT, "[ERROR] " + ex);
        }

        /// <summary>
        /// Every chunk received from the device, before it is parsed.
        /// </summary>
        public void writeRaw(byte[] buf)
        {
            writeBinary(RAW, buf);
        }

        public void writeHCIRaw(byte[] frame)
        {
            writeBinary(HCI, frame);
        }

        /// <summary>
        /// Written only by a log made with isLogFixedLogRawData.
        /// </summary>
        public void writeFixedLog(string line)
        {
            if (_isLogFixedLogRawData)
            {
                writeLine(FIXED, line);
            }
        }

        public void write_dsp(string text)
        {
            writeLine(DSP, text);
        }

        /// <summary>
        /// Closes the files; the next write opens them again and appends.
        /// </summary>
        public void closeLogFile()
        {
            lock (_files)
            {
                foreach (FileStream fs in _files.Values)
                {
                    fs.Dispose();
                }
                _files.Clear();
            }
        }

        /// <summary>
        /// Text lines go from now on to this file in the log folder.
        /// </summary>
        public void changeLogTextFilename(string filename)
        {
            closeLogFile();
            _textFilename = filename;
        }

        /// <summary>
        /// Starts new files for test round `round`.
        /// </summary>
        public void changeLogFile(int round)
        {
            closeLogFile();
            _textFilename = null;
            _suffix = "_round" + round;
        }

        /// <summary>
        /// Opens the text log with the program the system's shell has for it.
        /// </summary>
        public void browserLog()
        {
            Process.Start(new ProcessStartInfo(TextFilePath) { UseShellExecute = true });
        }
    }
}
