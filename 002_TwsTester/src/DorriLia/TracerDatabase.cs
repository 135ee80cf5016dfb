using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TwsTester;

namespace DorriLia
{
    /// <summary>
    /// The firmware's log format strings, by the pointer that a fixed-format log frame carries.
    /// The file holds one line per string: the pointer in hex, a tab, then the printf-style
    /// format. Blank lines and lines starting with '#' are skipped.
    /// </summary>
    internal class TracerDatabase
    {
        private readonly Dictionary<uint, string> _formats = new Dictionary<uint, string>();
        private LogBinMsg _log;

        public TracerDatabase(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int tab = line.IndexOf('\t');
                if (tab < 0)
                {
                    throw new FormatException("tracer_database_line_error : " + line);
                }
                string ptr = line.Substring(0, tab).Trim();
                if (ptr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    ptr = ptr.Substring(2);
                }
                _formats[uint.Parse(ptr, NumberStyles.HexNumber)] = line.Substring(tab + 1);
            }
        }

        public void setLog(LogBinMsg log)
        {
            _log = log;
            _log?.log("tracer_database_formats=" + _formats.Count);
        }

        /// <summary>
        /// Fills the format at formatPtr with the 4-byte little-endian arguments in order: %d
        /// signed, %u unsigned, %x and %X hex, %c a character, %% a percent sign. Returns null for
        /// a pointer the database lacks.
        /// </summary>
        public string printf(uint formatPtr, byte[][] args)
        {
            if (!_formats.TryGetValue(formatPtr, out string format))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            int next = 0;
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] != '%' || i + 1 == format.Length)
                {
                    sb.Append(format[i]);
                    continue;
                }
                char conv = format[++i];
                if (conv == '%')
                {
                    sb.Append('%');
                    continue;
                }
                uint arg = next < args.Length ? BitConverter.ToUInt32(args[next], 0) : 0;
                next++;
                switch (conv)
                {
                    case 'd': sb.Append((int)arg); break;
                    case 'u': sb.Append(arg); break;
                    case 'x': sb.Append(arg.ToString("x")); break;
                    case 'X': sb.Append(arg.ToString("X")); break;
                    case 'c': sb.Append((char)(arg & 0xFF)); break;
                    default: sb.Append('%').Append(conv); next--; break;
                }
            }
            return sb.ToString();
        }
    }
}
