/*
 * Wraps native calls in RvcLib.dll, imported with the cdecl convention, for reading device ids,
 * names and firmware version, and for sending a firmware file over USB. The two public helpers
 * both use one fixed vendor and product id pair, so only that device is addressed.
 */
using System;

using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace TwsTester.hid
{
    public class RcvLib
    {
        [DllImport("RvcLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetVIDPID(UInt32 index, ref UInt32 pVID, ref UInt32 pPID);

        [DllImport("RvcLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetNewVIDPID(ref UInt32 pVID, ref UInt32 pPID);

        [DllImport("RvcLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetManufacturerProduct(UInt32 VID, UInt32 PID, StringBuilder Manufacturer, StringBuilder ProductName, Int32 bufLen);



        [DllImport("RvcLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetDevFirmwareInfo(UInt32 vid, UInt32 pid, out FIRMWARE_VERSION version);


        /// <summary>
        /// Sequential layout maps the five UInt32 fields, in declared order, onto the native struct
        /// that GetDevFirmwareInfo fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FIRMWARE_VERSION
        {
            public UInt32 ver1;
            public UInt32 ver2;
            public UInt32 ver3;
            public UInt32 ver4;
            public UInt32 ver5;

            public override string ToString()
            {
                // All fields print in hex; ver2 is padded to 3 digits and ver3–ver5 to 4. Example:
                // 1, 0x2A, 0x10, 5, 0xFF gives "1.02A.0010-0005.00FF".
                return ver1.ToString("X") + "." + ver2.ToString("X").PadLeft(3, '0') + "." + ver3.ToString("X").PadLeft(4, '0') + "-" + ver4.ToString("X").PadLeft(4, '0') + "." + ver5.ToString("X").PadLeft(4, '0');
            }
        };


        /// <summary>
        /// [In, Out] copies the array to native code and back after the call, so native writes land
        /// in the managed array.
        /// </summary>
        [DllImport("RvcLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int UpdateFW_USB(UInt32 vid, UInt32 pid, [In, Out] byte[] Data_Content, UInt32 DataSize);

        /// <summary>
        /// Reads the whole file into memory, where File.ReadAllBytes throws if the file cannot be
        /// read. Returns true only when the native result is 0.
        /// </summary>
        public static bool UpdateFW(string fn)
        {
            int VID = 0x46D;  
            int PID = 0xACB;

            Console.WriteLine("UpdateFW_USB...");
            byte[] rr = File.ReadAllBytes(fn);
            // The unmanaged copy is not passed to the native call, the managed array is what gets
            // sent; the copy is freed once the call returns.
            IntPtr ptMarshal = System.Runtime.InteropServices.Marshal.AllocHGlobal(rr.Length);
            System.Runtime.InteropServices.Marshal.Copy(rr, 0, ptMarshal, rr.Length);
            int result = UpdateFW_USB((UInt32)VID, (UInt32)PID, rr, (UInt32)rr.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptMarshal);
            Console.WriteLine("UpdateFW_USB_result=" + result.ToString());
            return result == 0;
        }

        /// <summary>
        /// Returns an empty string when the native call reports failure.
        /// </summary>
        public static string GetDevFirmwareInfo()
        {
            int VID = 0x46D;
            int PID = 0xACB;
            FIRMWARE_VERSION version = new FIRMWARE_VERSION();
            if (GetDevFirmwareInfo((UInt32)VID, (UInt32)PID, out version))
            {
                return version.ToString();
            }
            return "";
        }


    }
}
