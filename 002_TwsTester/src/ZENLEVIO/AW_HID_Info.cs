/*
 * Holds the identifying fields of one HID device; ToString shows only VID and PID, as four-digit
 * uppercase hex, e.g. VID 0x1A as "001A".
 */
using VELROVIO;
using System;
using System.IO;
using System.Management;
using TwsTester;
using TwsTester.hid;
using TwsTester.ota_rd;

namespace ZENLEVIO
{
    public class AW_HID_Info
    {
        public String Path;
        public UInt16 VID;
        public UInt16 PID;
        public String SerialNumber;
        public String Manufacturer;
        public String Product;
        public override string ToString()
        {
            return "VID=" + VID.ToString("X").PadLeft(4, '0') + ",PID=" + PID.ToString("X").PadLeft(4, '0');
        }
    }
}
