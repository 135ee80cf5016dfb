/*
 * Declares the Windows interop surface for HID access: struct layouts and flag constants for
 * hid.dll, setupapi.dll and kernel32.dll calls, plus the extern methods themselves. On top of
 * these, getVidPidFromPath and getShortID parse the VID and PID out of a device interface path.
 * GetHidDeviceList tries up to MAX_USB_DEVICES interface indexes and keeps the paths holding a
 * given VID/PID, and CloseHandleX closes a handle while logging instead of throwing. The
 * enumeration and detail imports are each bound twice to the same native entry point, with 32-bit
 * and 64-bit interface-data layouts, and callers choose between them by IntPtr.Size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TwsTester.hid
{
    public class HID_WIN
    {
        /// <summary>
        /// Upper bound on the interface indexes GetHidDeviceList tries (0 to 63); interfaces beyond
        /// it are never seen there.
        /// </summary>
        public const int MAX_USB_DEVICES = 64;
        /// <summary>
        /// Filled by HidD_GetAttributes; getCaps reads VendorID, ProductID and VersionNumber from
        /// it.
        /// </summary>
        public struct HIDD_ATTRIBUTES
        {
            public int Size;
            public UInt16 VendorID;
            public UInt16 ProductID;
            public UInt16 VersionNumber;
        }
        /// <summary>
        /// Bit flags combined with | for SetupDiGetClassDevs; the enumerators here pass PRESENT |
        /// DEVICEINTERFACE, which is 0x12.
        /// </summary>
        public enum DIGCF
        {
            DIGCF_DEFAULT = 0x1,
            DIGCF_PRESENT = 0x2,
            DIGCF_ALLCLASSES = 0x4,
            DIGCF_PROFILE = 0x8,
            DIGCF_DEVICEINTERFACE = 0x10
        }
        /// <summary>
        /// Declared as a class, so it marshals by reference. The detail calls here pass null for
        /// it, so its cbSize initializer is not used by this code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINFO_DATA
        {
            //sizeof(SP_DEVINFO_DATA)
            public int cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            public Guid classGuid = Guid.Empty;
            public int devInst;
            public int reserved;
        }

        /// <summary>
        /// The 32-bit layout takes 4 + 16 + 4 + 4 = 28 bytes, the cbSize that 32-bit enumeration
        /// sets.
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public Guid interfaceClassGuid;
            public int flags;
            public int reserved;
        }

        /// <summary>
        /// With reserved as a long, the marshaled size is 4 + 16 + 4 = 24 bytes up to reserved,
        /// plus 8, giving 32.
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DATA_64
        {
            public Int32 cbSize;
            public System.Guid interfaceClassGuid;
            public Int32 flags;
            public long reserved;
        }

        /// <summary>
        /// With Pack = 2, Marshal.SizeOf gives 4 + 2 = 6. That is the cbSize GetHidDeviceList
        /// writes in a 32-bit process. devicePath only covers the first character; the full path is read from offset 4
        /// of the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal Int16 devicePath;
        }

        

        /// <summary>
        /// Filled by HidP_GetCaps from preparsed data; getCaps reads only UsagePage and the two
        /// report lengths. The ByValArray attribute makes Reserved marshal inline as 17 UInt16
        /// values instead of as a pointer.
        /// </summary>
        public struct HIDP_CAPS
        {
            public UInt16 Usage;
            public UInt16 UsagePage;
            public UInt16 InputReportByteLength;
            public UInt16 OutputReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public UInt16[] Reserved;
            public UInt16 NumberLinkCollectionNodes;
            public UInt16 NumberInputButtonCaps;
            public UInt16 NumberInputValueCaps;
            public UInt16 NumberInputDataIndices;
            public UInt16 NumberOutputButtonCaps;
            public UInt16 NumberOutputValueCaps;
            public UInt16 NumberOutputDataIndices;
            public UInt16 NumberFeatureButtonCaps;
            public UInt16 NumberFeatureValueCaps;
            public UInt16 NumberFeatureDataIndices;
        }

        /// <summary>
        /// Share bits are ORed together; getCaps passes READ | WRITE, which is 0x3, so other
        /// handles to the device can still read and write.
        /// </summary>
        public static class ShareMode
        {
            public const UInt32 FILE_SHARE_DENY = 0x00000000;
            public const UInt32 FILE_SHARE_DELETE = 0x00000004;
            public const UInt32 FILE_SHARE_READ = 0x00000001;
            public const UInt32 FILE_SHARE_WRITE = 0x00000002;
        }

        /// <summary>
        /// getCaps asks for GENERIC_READ | GENERIC_WRITE, which is 0xC0000000.
        /// </summary>
        public static class DESIREDACCESS
        {
            public const UInt32 GENERIC_READ = 0x80000000;
            public const UInt32 GENERIC_WRITE = 0x40000000;
            public const UInt32 GENERIC_EXECUTE = 0x20000000;
            public const UInt32 GENERIC_ALL = 0x10000000;
        }
        /// <summary>
        /// Only OPEN_EXISTING is used here; it opens the named device and does not create anything.
        /// </summary>
        public static class CREATIONDISPOSITION
        {
            public const UInt32 CREATE_NEW = 1;
            public const UInt32 CREATE_ALWAYS = 2;
            public const UInt32 OPEN_EXISTING = 3;
            public const UInt32 OPEN_ALWAYS = 4;
            public const UInt32 TRUNCATE_EXISTING = 5;
        }

        /// <summary>
        /// getCaps passes FILE_FLAG_OVERLAPPED, which opens the handle for asynchronous I/O, though
        /// getCaps itself reads no reports through it.
        /// </summary>
        public static class FLAGSANDATTRIBUTES
        {
            public const UInt32 FILE_FLAG_WRITE_THROUGH = 0x80000000;
            public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
            public const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
            public const UInt32 FILE_FLAG_RANDOM_ACCESS = 0x10000000;
            public const UInt32 FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
            public const UInt32 FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
            public const UInt32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
            public const UInt32 FILE_FLAG_POSIX_SEMANTICS = 0x01000000;
            public const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
            public const UInt32 FILE_FLAG_OPEN_NO_RECALL = 0x00100000;
            public const UInt32 FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        }

        [DllImport("hid.dll")]
        internal static extern Boolean HidD_GetInputReport(
           IntPtr hidDeviceObject,
           Byte[] lpReportBuffer,
           Int32 reportBufferLength
        );

        /// <summary>
        /// Allocates preparsed data, which must be released with HidD_FreePreparsedData, as getCaps
        /// does right after HidP_GetCaps.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern bool HidD_GetPreparsedData(
           IntPtr hidDeviceObject,
           out IntPtr PreparsedData
        );

        [DllImport("hid.dll")]
        public static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);

        /// <summary>
        /// Returns a status code as UInt32 rather than a bool.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern UInt32 HidP_GetCaps(
          IntPtr PreparsedData, out HIDP_CAPS Capabilities);

        /// <summary>
        /// The three string getters take a buffer length in bytes and write UTF-16 text into
        /// buffer. True means the string was written.
        /// </summary>
        [DllImport("hid.dll")]
        public static extern bool HidD_GetSerialNumberString(
           IntPtr hidDeviceObject,
           IntPtr buffer,
           int bufferLength
        );

        [DllImport("hid.dll")]
        public static extern bool HidD_GetManufacturerString(
           IntPtr hidDeviceObject,
          IntPtr buffer,
          int bufferLength
        );

        [DllImport("hid.dll")]
        public static extern bool HidD_GetProductString(
           IntPtr hidDeviceObject,
           IntPtr buffer,
           int bufferLength
        );
        [DllImport("hid.dll")]
        public static extern bool HidD_GetPhysicalDescriptor(
           IntPtr hidDeviceObject,
           IntPtr buffer,
           int bufferLength
        );
        [DllImport("hid.dll")]
        public static extern bool HidD_GetAttributes(
           IntPtr hidDeviceObject,
           out HIDD_ATTRIBUTES attributes
        );

        /// <summary>
        /// No CharSet is given, so fileName is marshaled as ANSI. securityAttributes and
        /// templateFile are plain UInt32 values, and getCaps passes 0 for both.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public  static extern IntPtr CreateFile(
           string fileName,                // file name
           UInt32 desiredAccess,           // access mode
           UInt32 shareMode,               // share mode
           UInt32 securityAttributes,      // Security Attr.
           UInt32 creationDisposition,     // how to create
           UInt32 flagsAndAttributes,      // file attributes
           UInt32 templateFile             // handle to template file
        );
        [DllImport("hid.dll")]
        internal static extern void HidD_GetHidGuid(ref Guid HidGuid);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
           ref Guid ClassGuid,
           UInt32 Enumerator,
           IntPtr HwndParent,
           DIGCF Flags
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(
           IntPtr deviceInfoSet,
           IntPtr deviceInfoData,
           ref Guid interfaceClassGuid,
           UInt32 memberIndex,
           ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData
        );

        /// <summary>
        /// Binds the same native function as SetupDiEnumDeviceInterfaces a second time, so that the
        /// ref parameter can use the 64-bit layout.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces64(
           IntPtr deviceInfoSet,
           IntPtr deviceInfoData,
           ref Guid interfaceClassGuid,
           UInt32 memberIndex,
           ref SP_DEVICE_INTERFACE_DATA_64 deviceInterfaceData
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(
           IntPtr deviceInfoSet,
           ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
           IntPtr deviceInterfaceDetailData,
           int deviceInterfaceDetailDataSize,
           ref int requiredSize,
           SP_DEVINFO_DATA deviceInfoData
        );

        /// <summary>
        /// Called first with IntPtr.Zero and size 0 to learn requiredSize, then with a buffer of
        /// that size whose first 4 bytes hold cbSize.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail64(
           IntPtr deviceInfoSet,
           ref SP_DEVICE_INTERFACE_DATA_64 deviceInterfaceData,
           IntPtr deviceInterfaceDetailData,
           int deviceInterfaceDetailDataSize,
           ref int requiredSize,
           SP_DEVINFO_DATA deviceInfoData
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CancelIoEx(IntPtr hFile
                                    , IntPtr lpOverlapped);

        /// <summary>
        /// Private; other code closes handles through CloseHandleX.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("hid.dll")]
        internal static extern Boolean HidD_GetFeature(
           IntPtr hidDeviceObject,
           Byte[] lpReportBuffer,
           Int32 reportBufferLength
        );
        [DllImport("hid.dll")]
        internal static extern Boolean HidD_SetFeature(
           IntPtr hidDeviceObject,
           Byte[] lpReportBuffer,
           Int32 reportBufferLength
        );
        [DllImport("hid.dll")]
        internal static extern Boolean HidD_SetOutputReport(
           IntPtr hidDeviceObject,
           Byte[] lpReportBuffer,
           Int32 reportBufferLength
        );
      

        /// <summary>
        /// Works on a lowercase path: \\?\hid#vid_046d&amp;pid_0acb&amp;col03#... gives vid 0x046D
        /// and pid 0x0ACB. Both outputs stay 0 when the prefix or &amp;pid_ is missing, or when
        /// fewer than 4 characters follow it. If the VID text parses but the PID text does not, vid
        /// keeps its value and pid stays 0; the conversion error is logged, not thrown.
        /// </summary>
        public static void getVidPidFromPath(string path, out UInt16 vid, out UInt16 pid) {
            vid = 0;
            pid = 0;

            //\\?\HID#VID_276D&PID_1001&MI_00#7&36184718&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            string start = @"\\?\hid#vid_";
            if (path.StartsWith(start) == false) {
                return;
            }
            string remain = path.Substring(start.Length);

            int idx_pid = remain.IndexOf(@"&pid_");
            if (idx_pid == -1) {
                return;
            }
            // Everything between the prefix and &pid_ counts as the VID, whatever its length. A
            // value above 0xFFFF or text that is not hex makes Convert throw.
            string vid_str = remain.Substring(0, idx_pid);
            remain = remain.Substring(idx_pid + @"&pid_".Length);
            if (remain.Length < 4) {
                return;
            }
            // Only the next 4 characters are taken, and anything after them, such as &mi_00, is
            // ignored.
            string pid_str = remain.Substring(0, 4);
            try {
                vid = Convert.ToUInt16(vid_str, 16);
                pid = Convert.ToUInt16(pid_str, 16);

            }
            catch (Exception ex) {
                LogBinMsg.getLog().writeError(ex);
            }
 

           
        }

        /// <summary>
        /// Uses the same parse as getVidPidFromPath but returns text without checking that it is
        /// hex. For example, vid_046d&amp;pid_0acb gives "VID=046D,PID=0ACB", and any parse failure
        /// gives null, which callers use to skip the path.
        /// </summary>
        public static string getShortID(string path) {
            //\\?\HID#VID_276D&PID_1001&MI_00#7&36184718&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            string start = @"\\?\hid#vid_";
            if (path.StartsWith(start) == false) {
                return null;
            }
            string remain = path.Substring(start.Length);

            int idx_pid = remain.IndexOf(@"&pid_");
            if(idx_pid==-1){
                return null;
            }
            string vid_str = remain.Substring(0,idx_pid);
            remain = remain.Substring(idx_pid+@"&pid_".Length);
            if(remain.Length<4){
                return null;
            }
            string pid_str = remain.Substring(0,4);


            return "VID=" + vid_str.ToUpper()
                + ",PID=" + pid_str.ToUpper();
        }


        /// <summary>
        /// Keys are zero-padded lowercase hex, for example 0x46D gives "vid_046d". The path is
        /// lowercased too, so the match ignores case.
        /// </summary>
        public static List<string> GetHidDeviceList(UInt32 vid, UInt32 pid) {

            // This loop tries every index from 0 to 63 and does not stop at a failed
            // SetupDiEnumDeviceInterfaces call; it skips that index and moves on. The result holds
            // matches among those indexes only.
            List<string> list = new List<string>();

            Guid HidGuid = Guid.Empty;

            // vid and pid are UInt32, and PadLeft only widens, so a value above 0xFFFF yields a
            // key longer than four hex digits.
            string key_vid = "vid_" +
                            vid.ToString("X").PadLeft(4, '0').ToLower();
            string key_pid = "pid_" +
                             pid.ToString("X").PadLeft(4, '0').ToLower();
            LogBinMsg.getLog().log("key_vid=" + key_vid);
            LogBinMsg.getLog().log("key_pid=" + key_pid);

            HidD_GetHidGuid(ref HidGuid);

            IntPtr DeviceInfoSet = SetupDiGetClassDevs(ref HidGuid, 0,
                    IntPtr.Zero, DIGCF.DIGCF_PRESENT | DIGCF.DIGCF_DEVICEINTERFACE);
            // When SetupDiGetClassDevs returns zero, the whole scan is skipped and the list stays
            // empty.
            if (DeviceInfoSet != IntPtr.Zero) {

                SP_DEVICE_INTERFACE_DATA DeviceInterfaceData =
                       new SP_DEVICE_INTERFACE_DATA();

                // The native reserved field is pointer-sized: a 64-bit process takes the 32-byte
                // layout.
                SP_DEVICE_INTERFACE_DATA_64 DeviceInterfaceData64 =
                       new SP_DEVICE_INTERFACE_DATA_64();
                DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);
                DeviceInterfaceData64.cbSize = Marshal.SizeOf(DeviceInterfaceData64);

                for (UInt32 MemberIndex = 0; MemberIndex < MAX_USB_DEVICES; MemberIndex++) {
                    if (IntPtr.Size == 8 ? SetupDiEnumDeviceInterfaces64(DeviceInfoSet,
                                            IntPtr.Zero, ref HidGuid, MemberIndex,
                                            ref DeviceInterfaceData64) :
                        true == SetupDiEnumDeviceInterfaces((DeviceInfoSet),
                                            IntPtr.Zero, ref HidGuid, MemberIndex,
                                            ref DeviceInterfaceData)) {

                        // Length starts at 0, so the first detail call only reports the needed
                        // buffer size into Length.
                        Int32 Length = 0;


                        if (IntPtr.Size == 8)
                            SetupDiGetDeviceInterfaceDetail64(DeviceInfoSet,
                              ref DeviceInterfaceData64, IntPtr.Zero, Length, ref Length, null);
                        else
                            SetupDiGetDeviceInterfaceDetail(
                              DeviceInfoSet,
                              ref DeviceInterfaceData,
                              IntPtr.Zero,
                              Length,
                              ref Length,
                              null);


                        // Allocated for each interface and freed at the end of the same pass,
                        // whether or not the second detail call succeeds.
                        IntPtr detailDataBuffer
                          = Marshal.AllocHGlobal(Length);

                        // The header written here carries cbSize in the buffer's first 4 bytes:
                        // 6 in a 32-bit process, 8 (padded) in a 64-bit one. The path is then
                        // read from offset 4.
                        SP_DEVICE_INTERFACE_DETAIL_DATA detailData =
                                new SP_DEVICE_INTERFACE_DETAIL_DATA();
                        detailData.cbSize = IntPtr.Size == 8 ? 8 :
                                  Marshal.SizeOf(typeof
                                  (SP_DEVICE_INTERFACE_DETAIL_DATA));
                        // fDeleteOld is false because the buffer comes fresh from AllocHGlobal and
                        // holds no earlier structure.
                        Marshal.StructureToPtr(detailData,
                                  detailDataBuffer, false);

                          

                        if (IntPtr.Size == 8 ? SetupDiGetDeviceInterfaceDetail64(
                                DeviceInfoSet, ref DeviceInterfaceData64,
                                detailDataBuffer, Length, ref Length, null) :
                            true == SetupDiGetDeviceInterfaceDetail(
                                DeviceInfoSet, ref DeviceInterfaceData,
                                detailDataBuffer, Length, ref Length, null)) {

                            // Read from offset 4, just past cbSize, up to the terminating null.
                            string path = Marshal.PtrToStringAuto(
                                   new IntPtr(detailDataBuffer.ToInt64() + 4));
                            // Both the path and the keys are lowercase at this point, so VID_276D
                            // and vid_276d match alike. The test is a substring search, so any
                            // path containing both keys is kept.
                            if (path.ToLower().IndexOf(key_vid) != -1 && path.ToLower().IndexOf(key_pid) != -1) {
                                list.Add(path);
                            }


                        }
                        Marshal.FreeHGlobal(detailDataBuffer);

                    }
                    
                }
                
            }
            // Releases the device information set after the scan; the strings already in list stay
            // valid.
            HID_WIN.SetupDiDestroyDeviceInfoList(DeviceInfoSet);
            return list;
        }

        /// <summary>
        /// Catches and logs any exception from CloseHandle, so callers such as getCaps' finally
        /// block never see one. The bool result is not checked, and "CloseHandleX" is logged after
        /// every call that does not throw.
        /// </summary>
        public static void CloseHandleX(IntPtr hObject) {
            try{

            CloseHandle(hObject);
            LogBinMsg.getLog().log("CloseHandleX");
            }
            catch (System.ComponentModel.Win32Exception win32Excp) {
                LogBinMsg.getLog().writeError(win32Excp);
            }
            catch (AccessViolationException av) {
                LogBinMsg.getLog().writeError(av);
            }
            catch (SEHException se) {
                LogBinMsg.getLog().log("se.ErrorCode=" + se.ErrorCode);
                LogBinMsg.getLog().writeError(se);
            }
            catch (Exception gen) {
                LogBinMsg.getLog().writeError(gen);
            }
        }
    }
}
