/*
 * Discovers HID interfaces on Windows and sorts them into vendor types for the tester.
 * GetHidDeviceAllList walks the SetupDi device-interface set and returns device paths, optionally
 * filtered by VID/PID pairs parsed from each path. getCaps opens one path, reads its capabilities,
 * attributes and strings, and stores the snapshot in the shared static HID_Infos map.
 * GetHidDeviceAllListInfo and GetHidDeviceByType chain these two and drop some paths;
 * GetHidDeviceByType also picks a vendor type through getVendorType. HID_Const holds the command
 * codes, report IDs, report lengths and usage pages that these checks compare against.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace TwsTester.hid
{
    /// <summary>
    /// Report lengths here come in input/output pairs per device type, and getVendorType(HID_Info)
    /// needs both halves of a pair to match.
    /// </summary>
    public class HID_Const
    {
        /// <summary>
        /// HOLTEK command bytes run from 0x80 to 0x88, with no entry for 0x83.
        /// </summary>
        internal const byte HID_CMD_HOLTEK_WRITE = 0x80;
        internal const byte HID_CMD_HOLTEK_DFU_MODE = 0x81;
        internal const byte HID_CMD_HOLTEK_LL_TEST_MODE = 0x82;
        internal const byte HID_CMD_HOLTEK_READ_FW_VERSION = 0x84;
        internal const byte HID_CMD_HOLTEK_POWER_SAVING = 0x85;
        internal const byte HID_CMD_HOLTEK_SET_USB_VID = 0x86;
        internal const byte HID_CMD_HOLTEK_SET_USB_PID = 0x87;        
        internal const byte HID_CMD_HOLTEK_SET_USB_DEVICE_NAME = 0x88;
        /// <summary>
        /// MXIC command codes; HID_CMD_MXIC_UART_Data has the same value 0x80 as
        /// HID_CMD_HOLTEK_WRITE, so the byte alone does not tell the two groups apart.
        /// </summary>
        internal const byte HID_CMD_MXIC_FW_Version = 0x01;
        internal const byte HID_CMD_MXIC_Get_Mode = 0x40;
        internal const byte HID_CMD_MXIC_Switch_Mode = 0x41;
        internal const byte HID_CMD_MXIC_Set_DFU_mode = 0x42;
        internal const byte HID_CMD_MXIC_UART_Data = 0x80;
        internal const byte HID_CMD_MXIC_ISP_MTP_Write = 0xC1;
        internal const byte HID_CMD_MXIC_ISP_MTP_Read = 0xC2;
        internal const byte HID_CMD_MXIC_Register_Write = 0xD1;
        internal const byte HID_CMD_MXIC_Register_Read = 0xD2;
        internal const byte HID_CMD_MXIC_Command_Error = 0xFE;
        /// <summary>
        /// The two HOTECK report IDs are 0x00 and 0x02, and the MXIC one is 0x01.
        /// </summary>
        internal const byte REPORT_ID_HOTECK = 0x00;
        internal const byte REPORT_ID_HOTECK_02 = 0x02;
        internal const byte REPORT_ID_MXIC = 0x01;
        /// <summary>
        /// AWTXm and AWTX_enduro share an input length of 64, so only the output length (64 vs 127)
        /// separates them in getVendorType.
        /// </summary>
        internal const int InputReportByteLength_AWTXh = 65;
        internal const int OutputReportByteLength_AWTXh = 65;
        internal const int InputReportByteLength_RTK = 8;
        internal const int OutputReportByteLength_RTK = 515;
        internal const int InputReportByteLength_FT260 = 62;
        internal const int OutputReportByteLength_FT260 = 62;
        internal const int InputReportByteLength_AWTXm = 64;
        internal const int OutputReportByteLength_AWTXm = 64;
        internal const int InputReportByteLength_AWTX_enduro = 64;
        internal const int OutputReportByteLength_AWTX_enduro = 127;
        /// <summary>
        /// getCaps keeps a device only when its usage page equals UsagePage_Enduro_DOCK,
        /// UsagePage_RTK or UsagePage_HOLTECK. Because the MXIC, Enduro and FT260 constants are
        /// also 0xFF00, those pages pass through the HOLTECK comparison, while UsagePage_AIROHA
        /// (0xFF13) is rejected.
        /// </summary>
        internal const UInt16 UsagePage_RTK = 0xFFC0;
        internal const UInt16 UsagePage_HOLTECK = 0xFF00;
        internal const UInt16 UsagePage_MXIC = 0xFF00;
        internal const UInt16 UsagePage_Enduro = 0xFF00;
        internal const UInt16 UsagePage_FT260 = 0xFF00;
        internal const UInt16 UsagePage_AIROHA = 0xFF13;
        internal const UInt16 UsagePage_Enduro_DOCK = 0xFFA0;


    }

    /// <summary>
    /// Static helpers only; HID_Infos is process-wide state that getCaps writes and that only
    /// GetHidDeviceByType clears.
    /// </summary>
    public class HID_LIST
    {
        /// <summary>
        /// Snapshot of one interface built by getCaps: attributes from HidD_GetAttributes, strings
        /// (empty when the device does not supply them) and report lengths from HidP_GetCaps.
        /// </summary>
        public class HID_Info
        {
            public string Path;
            public UInt16 VID;
            public UInt16 PID;
            public int VersionNumber;
            public string SerialNumber;
            public string Manufacturer;
            public string Product;
            public UInt16 InputReportByteLength;
            public UInt16 OutputReportByteLength;

            /// <summary>
            /// Copies the path, VID, PID and the three strings. VersionNumber and the report
            /// lengths are not carried over, so a caller that needs them must keep the HID_Info.
            /// </summary>
            public ZENLEVIO.AW_HID_Info to_AW_HID_Info() {
                ZENLEVIO.AW_HID_Info info = new ZENLEVIO.AW_HID_Info();
                info.Path = Path;
                info.VID = VID;
                info.PID = PID;
                info.SerialNumber = SerialNumber;
                info.Manufacturer = Manufacturer;
                info.Product = Product;

                return info;
            }
        }

        /// <summary>
        /// Keyed by device path. getCaps overwrites any existing entry for the same path, so each
        /// path holds its latest snapshot, shared by every caller in the process.
        /// </summary>
        public static Dictionary<string, HID_Info> HID_Infos=new Dictionary<string,HID_Info>();

        /// <summary>
        /// Sorts a path by substrings. The keys are lowercase and IndexOf is case-sensitive, so the
        /// path must already be lowercase to match. Each rule needs its vid, pid and interface or
        /// collection parts together; for example, a path containing vid_046d, pid_0acb and col03
        /// gives RTK. Anything else gives none.
        /// </summary>
        public static HID.VendorType getVendorType(string path) {
            if (path.IndexOf("vid_276d") != -1 && path.IndexOf("pid_1001") != -1 && path.IndexOf("mi_00") != -1) {
                return HID.VendorType.AWTXh;
            }
            if (path.IndexOf("vid_046d") != -1 && path.IndexOf("pid_0acb") != -1 && path.IndexOf("col03") != -1) {
                return HID.VendorType.RTK;
            }
            if (path.IndexOf("vid_0403") != -1 && path.IndexOf("pid_6030") != -1 && path.IndexOf("mi_01") != -1) {
                return HID.VendorType.FT260;
            }
            return HID.VendorType.none;
        }

        /// <summary>
        /// True for VID 0x046D with PID 0x0ACC or 0x0AF4. getVendorType(HID_Info) checks this
        /// before any report-length rule.
        /// </summary>
        public static Boolean isDrataTro(UInt16 vid,UInt16 pid) {
            if (vid == 0x046D && (pid == 0x0ACC || pid == 0x0AF4))
                return true;

            return false;
        }

        /// <summary>
        /// Order matters: the VID/PID check wins first, then the first report-length pair that
        /// matches exactly. Input 64 with output 127 reaches AWTX_enduro only after the 65/65,
        /// 8/515, 62/62 and 64/64 pairs have failed, while input 64 with output 64 stops at AWTXhm.
        /// Lengths that match no pair give none.
        /// </summary>
        public static HID.VendorType getVendorType(HID_Info caps) {
            if (isDrataTro(caps.VID,caps.PID)) {
                return HID.VendorType.AWTX_enduro;
            }
            if (caps.InputReportByteLength == HID_Const.InputReportByteLength_AWTXh && caps.OutputReportByteLength == HID_Const.OutputReportByteLength_AWTXh) {
                return HID.VendorType.AWTXh;
            }
            if (caps.InputReportByteLength == HID_Const.InputReportByteLength_RTK && caps.OutputReportByteLength == HID_Const.OutputReportByteLength_RTK) {
                return HID.VendorType.RTK;
            }
            if (caps.InputReportByteLength == HID_Const.InputReportByteLength_FT260 && caps.OutputReportByteLength == HID_Const.OutputReportByteLength_FT260) {
                return HID.VendorType.FT260;
            }
            if (caps.InputReportByteLength == HID_Const.InputReportByteLength_AWTXm && caps.OutputReportByteLength == HID_Const.OutputReportByteLength_AWTXm) {
                return HID.VendorType.AWTXhm;
            }
            if (caps.InputReportByteLength == HID_Const.InputReportByteLength_AWTX_enduro && caps.OutputReportByteLength == HID_Const.OutputReportByteLength_AWTX_enduro) {
                return HID.VendorType.AWTX_enduro;
            }
            return HID.VendorType.none;
        }

        /// <summary>
        /// Enumerates every present HID interface without a filter, then keeps the paths that
        /// contain both keys in any case. For example, vid 0x276D and pid 0x1001 give "vid_276d"
        /// and "pid_1001"; smaller values are zero-padded to four digits.
        /// </summary>
        public static List<string> GetHidDeviceList(UInt16 vid, UInt16 pid) {
            List<string> ret_list = GetHidDeviceAllList();
            List<string> my_list = new List<string>();
            string key_vid = "vid_" +
                    vid.ToString("X").PadLeft(4, '0').ToLower();
            string key_pid = "pid_" +
                    pid.ToString("X").PadLeft(4, '0').ToLower();

            foreach (string path in ret_list) {
                if (path.ToLower().IndexOf(key_vid) != -1 && path.ToLower().IndexOf(key_pid) != -1) {
                    my_list.Add(path);
                }

            }

            return my_list;
        }

        /// <summary>
        /// Walks the interface set by index until SetupDiEnumDeviceInterfaces fails, which ends the
        /// list. Filtering happens only when both arrays are non-null. A path is then kept when its
        /// parsed VID/PID equals vids[i]/pids[i] for some i below the shorter array length, so a
        /// pair listed twice adds the path twice. Caught errors are logged, and the paths gathered
        /// so far are returned.
        /// </summary>
        public static List<string> GetHidDeviceAllList(UInt16[] vids = null,UInt16[] pids = null) {
            List<string> list = new List<string>();
            try {

                Guid hidGuid = Guid.Empty;
                UInt32 memberIndex = 0;
                // The HID interface class GUID drives both the device set and each enumeration
                // call.
                HID_WIN.HidD_GetHidGuid(ref hidGuid);

                // Asks only for present devices, listed by interface rather than by device.
                IntPtr deviceInfoSet = HID_WIN.SetupDiGetClassDevs(ref hidGuid, 0,
                        IntPtr.Zero, HID_WIN.DIGCF.DIGCF_PRESENT | HID_WIN.DIGCF.DIGCF_DEVICEINTERFACE);
                if (deviceInfoSet == IntPtr.Zero) {
                    HID_WIN.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    return list;
                }
                
                // The 32-bit and 64-bit forms differ in the width of reserved. The one matching
                // IntPtr.Size is used for every call in the loop, and its cbSize must hold its
                // marshaled size before enumeration starts.
                HID_WIN.SP_DEVICE_INTERFACE_DATA deviceInterfaceData            = new HID_WIN.SP_DEVICE_INTERFACE_DATA();
                HID_WIN.SP_DEVICE_INTERFACE_DATA_64 deviceInterfaceData64       = new HID_WIN.SP_DEVICE_INTERFACE_DATA_64();

                deviceInterfaceData.cbSize        = Marshal.SizeOf(deviceInterfaceData);
                deviceInterfaceData64.cbSize      = Marshal.SizeOf(deviceInterfaceData64);
                while (true) {
                    bool success;
                    if (IntPtr.Size == 8) {
                        success = HID_WIN.SetupDiEnumDeviceInterfaces64(deviceInfoSet,
                                IntPtr.Zero, ref hidGuid, memberIndex, ref deviceInterfaceData64);
                    }
                    else {
                        success = HID_WIN.SetupDiEnumDeviceInterfaces(deviceInfoSet,
                                IntPtr.Zero, ref hidGuid, memberIndex, ref deviceInterfaceData);
                    }
                    if (!success) {
                        break;

                    }
                    // Advanced right after a success, so the next pass asks for the following
                    // interface even if the detail query below fails.
                    memberIndex = memberIndex + 1;
                    // The first detail call passes no buffer and size 0 only to learn the required
                    // size through size; its return value is ignored.
                    Int32 size = 0;
                    if (IntPtr.Size == 8) {
                        HID_WIN.SetupDiGetDeviceInterfaceDetail64(deviceInfoSet,
                             ref deviceInterfaceData64, IntPtr.Zero, size, ref size, null);
                    }
                    else {
                        HID_WIN.SetupDiGetDeviceInterfaceDetail(deviceInfoSet,
                               ref deviceInterfaceData, IntPtr.Zero, size, ref size, null);
                    }
                    // One buffer per interface, freed at the end of the same pass whether or not
                    // the second detail call succeeds.
                    IntPtr detailDataBuffer = Marshal.AllocHGlobal(size);
                    bool bTrue;
                    if (IntPtr.Size == 8) {
                        // The header's cbSize goes in the first 4 bytes: 6 + SystemDefaultCharSize
                        // in a 64-bit process and 4 + SystemDefaultCharSize otherwise, which with
                        // a 2-byte default char size is 8 and 6.
                        Marshal.WriteInt32(detailDataBuffer, 6 + Marshal.SystemDefaultCharSize);
                        bTrue = HID_WIN.SetupDiGetDeviceInterfaceDetail64(deviceInfoSet,
                             ref deviceInterfaceData64, detailDataBuffer, size, ref size, null);
                    }
                    else {
                        Marshal.WriteInt32(detailDataBuffer, 4 + Marshal.SystemDefaultCharSize);
                        bTrue = HID_WIN.SetupDiGetDeviceInterfaceDetail(deviceInfoSet,
                              ref deviceInterfaceData, detailDataBuffer, size, ref size, null);
                    }
                    if (bTrue) {
                        // The path text starts right after the 4-byte cbSize and is read up to its
                        // terminating null.
                        string path = Marshal.PtrToStringAuto(new IntPtr(detailDataBuffer.ToInt64() + 4));

                        if (vids == null || pids == null) {
                            list.Add(path);
                            LogBinMsg.getLog().log(path);
                        }
                        else {
                            UInt16 vid, pid;
                            // A path the parser cannot read gives VID and PID 0, which match only
                            // a 0/0 pair.
                            HID_WIN.getVidPidFromPath(path, out vid, out pid);
                            for (int i = 0; i < vids.Length && i < pids.Length; i++) {
                                if (vids[i] == vid && pids[i] == pid) {
                                    list.Add(path);
                                    LogBinMsg.getLog().log(path);
                                }
                            }

                        }
                    }
                    Marshal.FreeHGlobal(detailDataBuffer);
                }

                // Released after the loop ends; the strings already in list stay valid.
                HID_WIN.SetupDiDestroyDeviceInfoList(deviceInfoSet);



            }
            catch (System.ComponentModel.Win32Exception win32Excp) {
                LogBinMsg.getLog().writeError(win32Excp);
            }
            catch (AccessViolationException av) {
                LogBinMsg.getLog().writeError(av);
            }
            catch (SEHException se) {
                LogBinMsg.getLog().log("SEHException.ErrorCode=" + se.ErrorCode);
            }
            catch (Exception gen) {
                LogBinMsg.getLog().writeError(gen);
            }
            return list;
        }

        /// <summary>
        /// Returns null when the path cannot be opened, when the usage page is not one of the three
        /// accepted, or after a caught exception. The finally block closes the handle in every
        /// case, including the early returns.
        /// </summary>
        public static HID_Info getCaps(string path) {
            IntPtr handle = new IntPtr(0);
            try {

                // Opened for read and write, with read/write sharing and the overlapped flag. If
                // CreateFile fails, it returns INVALID_HANDLE_VALUE, and the method yields null.
                handle = HID_WIN.CreateFile(path,
                        HID_WIN.DESIREDACCESS.GENERIC_READ | HID_WIN.DESIREDACCESS.GENERIC_WRITE,
                        HID_WIN.ShareMode.FILE_SHARE_WRITE | HID_WIN.ShareMode.FILE_SHARE_READ,
                        0,
                        HID_WIN.CREATIONDISPOSITION.OPEN_EXISTING,
                        HID_WIN.FLAGSANDATTRIBUTES.FILE_FLAG_OVERLAPPED,
                        0);

                if (HID.INVALID_HANDLE_VALUE == handle) {
                    LogBinMsg.getLog().log("\tgetCaps=null");
                    return null;
                }

                IntPtr PreparsedData;
                // Preparsed data is needed only by HidP_GetCaps and is freed right after, before
                // the usage-page check, so none of the later returns has to release it.
                HID_WIN.HidD_GetPreparsedData(handle, out PreparsedData);
                HID_WIN.HIDP_CAPS myHidCaps;
                HID_WIN.HidP_GetCaps(PreparsedData, out myHidCaps);

                HID_WIN.HidD_FreePreparsedData(PreparsedData);

                // Any other usage page, such as 0xFF13, ends here with null before attributes and
                // strings are read.
                if (myHidCaps.UsagePage != HID_Const.UsagePage_Enduro_DOCK &&
                    myHidCaps.UsagePage != HID_Const.UsagePage_RTK &&
                    myHidCaps.UsagePage != HID_Const.UsagePage_HOLTECK) {
                    return null;
                }

                LogBinMsg.getLog().log("\tcaps.InputReportByteLength=" + myHidCaps.InputReportByteLength);
                LogBinMsg.getLog().log("\tcaps.OutputReportByteLength=" + myHidCaps.OutputReportByteLength);
                HID_WIN.HIDD_ATTRIBUTES myHidAttributes;
                // Supplies the VID, PID and version number stored below.
                HID_WIN.HidD_GetAttributes(handle, out myHidAttributes);

                LogBinMsg.getLog().log("\tattributes.VendorID=0x" + myHidAttributes.VendorID.ToString("X"));
                LogBinMsg.getLog().log("\tattributes.ProductID=0x" + myHidAttributes.ProductID.ToString("X"));

                // Each string buffer is 4096 - 3 = 4093 bytes, read as UTF-16 up to the first
                // null. A string the device does not have reads as empty.
                IntPtr stringBuffer = Marshal.AllocHGlobal(4096 - 3);
                string SerialNumberString = HID_WIN.HidD_GetSerialNumberString(handle, stringBuffer, 4096 - 3) ? Marshal.PtrToStringUni(stringBuffer) : "";
                Marshal.FreeHGlobal(stringBuffer);
                LogBinMsg.getLog().log("\tSerialNumberString=" + SerialNumberString);

                IntPtr ManufacturerString_stringBuffer = Marshal.AllocHGlobal(4096 - 3);
                string ManufacturerString = HID_WIN.HidD_GetManufacturerString(handle, ManufacturerString_stringBuffer, 4096 - 3) ? Marshal.PtrToStringUni(ManufacturerString_stringBuffer) : "";
                Marshal.FreeHGlobal(ManufacturerString_stringBuffer);
                LogBinMsg.getLog().log("\tManufacturerString=" + ManufacturerString);

                IntPtr ProductString_stringBuffer = Marshal.AllocHGlobal(4096 - 3);
                string ProductString = HID_WIN.HidD_GetProductString(handle, ProductString_stringBuffer, 4096 - 3) ? Marshal.PtrToStringUni(ProductString_stringBuffer) : "";
                Marshal.FreeHGlobal(ProductString_stringBuffer);
                LogBinMsg.getLog().log("\tProductString=" + ProductString);

                // Stored in the shared map before its fields are set. Because the map holds this
                // same object, the entry is complete once the method returns.
                HID_Info caps = new HID_Info();
                HID_Infos[path] = caps;
                caps.Path = path;
                caps.VID = myHidAttributes.VendorID;
                caps.PID = myHidAttributes.ProductID;
                caps.VersionNumber = myHidAttributes.VersionNumber;
                caps.Manufacturer = ManufacturerString;
                caps.Product = ProductString;
                caps.SerialNumber = SerialNumberString;
                caps.InputReportByteLength = myHidCaps.InputReportByteLength;
                caps.OutputReportByteLength = myHidCaps.OutputReportByteLength;

                return caps;

            }
            catch (System.ComponentModel.Win32Exception win32Excp) {
                LogBinMsg.getLog().writeError(win32Excp);
            }
            catch (AccessViolationException av) {
                LogBinMsg.getLog().writeError(av);
            }
            catch (SEHException se) {
                LogBinMsg.getLog().log("SEHException.ErrorCode=" + se.ErrorCode);
            }
            catch (Exception gen) {
                LogBinMsg.getLog().writeError(gen);
            }
            finally {
                HID_WIN.CloseHandleX(handle);
            }
            // Reached only after one of the catch blocks has logged an exception.
            return null;
        }

        /// <summary>
        /// Filters paths the same way as GetHidDeviceByType but returns HID_Info objects without
        /// any vendor-type check. It does not clear HID_Infos, so the map keeps entries from
        /// earlier scans.
        /// </summary>
        public static List<HID_Info> GetHidDeviceAllListInfo(UInt16[] vids =null,UInt16[] pids=null) {

            List<HID_Info> list = new List<HID_Info>();
            List<string> path_list = GetHidDeviceAllList(vids, pids);
            foreach (string path in path_list) {
                // getShortID returns null when the path does not begin with its lowercase prefix
                // or lacks four characters after &pid_, and such paths are skipped without being
                // opened.
                string shortID = HID_WIN.getShortID(path);
                if (shortID == null) {
                    continue;
                }
                LogBinMsg.getLog().log("id=" + shortID);
                // The short ID's VID part is uppercased, so this matches a path field written as
                // vid_8087 and skips the device before it is opened.
                if (shortID.StartsWith("VID=8087")) {
                    LogBinMsg.getLog().log("\tskip");
                    continue;
                }
                //skip system hid device
                HID_Info caps = getCaps(path);
                if (caps == null) {
                    continue;
                }
                // Products whose name contains "keyboard" in any case are dropped. An unavailable
                // product string reaches here as empty from getCaps and is kept.
                if (caps.Product == null || caps.Product.ToLower().IndexOf("keyboard") == -1) {
                    list.Add(caps);
                }

            }
            return list;
        }
        /// <summary>
        /// Rebuilds HID_Infos, then maps each path to "type shortID" for devices whose VID/PID or
        /// report lengths give a vendor type. vt_filter none accepts every type except none, and
        /// any other value keeps only that type. For example, \\?\hid#vid_046d&amp;pid_0acb... with
        /// lengths 8/515 maps to "RTK VID=046D,PID=0ACB". Exceptions are rethrown to the caller.
        /// </summary>
        public static Dictionary<string, string> GetHidDeviceByType(HID.VendorType vt_filter = HID.VendorType.none,UInt16[] vids = null, UInt16[] pids = null) {
            try {
                // Cleared first, so afterwards the map holds only the interfaces getCaps opened in
                // this scan, including ones the product or type filters later drop.
                HID_Infos.Clear();
                Dictionary<string, string> list = new Dictionary<string, string>();
                List<string> path_list = GetHidDeviceAllList(vids, pids);
                List<string> exists_id_list = new List<string>();
                foreach (string path in path_list) {

                    string shortID = HID_WIN.getShortID(path);
                    if (shortID == null) {
                        continue;
                    }
                    LogBinMsg.getLog().log("id=" + shortID);
                    if (shortID.StartsWith("VID=8087")) {
                        LogBinMsg.getLog().log("\tskip");
                        continue;
                    }

                    //skip system hid device
                    HID_Info caps = getCaps(path);
                    if (caps == null) {
                        continue;
                    }
                    if (caps.Product == null || caps.Product.ToLower().IndexOf("keyboard") == -1) {
                        LogBinMsg.getLog().log("\tInputReportByteLength=" + caps.InputReportByteLength);
                        LogBinMsg.getLog().log("\tOutputReportByteLength=" + caps.OutputReportByteLength);

                        //filter by vendor
                        HID.VendorType type = getVendorType(caps);
                        if (type != HID.VendorType.none) {

                            if (vt_filter == HID.VendorType.none || vt_filter==type) {
                                LogBinMsg.getLog().log("\ttype=" + type);
                                LogBinMsg.getLog().log("\tpath=" + path);
                                string desc = type.ToString();
                                // Uses indexer assignment, so a path that GetHidDeviceAllList
                                // returned twice overwrites its entry instead of throwing.
                                list[path] =( desc + " " + shortID);
                                exists_id_list.Add(shortID);
                            }
                        }
                    }
                }

                return list;
            }
            catch (Exception em) {
                throw em;
            }
        }



    }
}
