// Stand-in for the vendor's USB-receiver (HID) image downloader that AW_FWUpdate runs under the
// name "YST USB Image HID Downloader.exe". It reads the script it is given, a text file of
// "key = value" lines: Image (the image file, beside the script), Firmware Version and
// Cust. Version. With /e it checks the image and prints its versions; /c (compare with the
// device) and /f (flash the device) need the USB receiver, which this machine does not have.
//
//   "YST USB Image HID Downloader.exe" /script <file> (/e | /c | /f) [/vd <hex vid> /pd <hex pid>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HidDownloader
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "/script");
            if (at < 0 || at + 1 >= args.Length)
            {
                Console.WriteLine("usage: /script <file> (/e | /c | /f) [/vd <vid> /pd <pid>]");
                return 2;
            }
            string script = args[at + 1];
            if (!File.Exists(script))
            {
                Console.WriteLine("Script not found : " + script);
                return 1;
            }
            Dictionary<string, string> keys = File.ReadAllLines(script)
                .Where(line => line.Contains("="))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            string image;
            if (!keys.TryGetValue("Image", out image) || !File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(script)), image)))
            {
                Console.WriteLine("Image not found");
                return 1;
            }
            byte[] data = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(script)), image));
            Console.WriteLine("Image : " + image + ", " + data.Length + " bytes, checksum 0x" + data.Sum(b => (long)b).ToString("X8"));
            if (args.Contains("/e"))
            {
                string firmware;
                string cust;
                if (keys.TryGetValue("Firmware Version", out firmware))
                {
                    Console.WriteLine("AP Firmware Version : " + firmware);
                }
                if (keys.TryGetValue("Cust. Version", out cust))
                {
                    Console.WriteLine("AP Firmware Cust. Version : " + cust);
                }
                return 0;
            }
            Console.WriteLine("USB device not found");
            return 1;
        }
    }
}
