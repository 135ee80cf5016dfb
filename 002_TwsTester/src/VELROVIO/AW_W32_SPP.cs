/*
 * Runs a firmware update of a headset over a serial link, reached either through a paired
 * Bluetooth device or a COM port. AW_WIN_SPP first opens the link, switches the device into OTA
 * mode and sends the read-max-length command. The set* methods then load image buffers into slot
 * fields. checkImage turns the slots into left and right images and checks them against the chip
 * ID. update_ex or update then writes the image for the earbud the link reports, and in GRS states
 * it hands over and writes the other one. Progress is polled through getProgress and
 * getProgressGRS, which read the totals set during the write and the device's LoadedCount. The
 * expected order is open, set images, update, close. AW_SPP only holds the GRS status enum and an
 * RSSI record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using TwsTester;
using TwsTester.device;
using TwsTester.enum_struct;
using TwsTester.ota_rd;
using TwsTester.util.bth;
using GRS_STATUS = VELROVIO.AW_SPP.GRS_STATUS;

namespace VELROVIO
{
    public class AW_SPP
    {
        /// <summary>
        /// update_aw treats Standalone_L and GRS_L (0, 2) as left and Standalone_R and GRS_R (1, 3)
        /// as right. Unknow, or any value outside these, leads to no write at all.
        /// </summary>
        public enum GRS_STATUS
        {
            Standalone_L = 0,
            Standalone_R = 1,
            GRS_L = 2,
            GRS_R = 3,
            Unknow = 4
        }

        public class RSSI_VALUE
        {
            public sbyte Left_AP_RSSI;
            public sbyte Right_AP_RSSI;
            public sbyte Left_PTP_RSSI;
            public sbyte Right_PTP_RSSI;

            /// <summary>
            /// Only the two AP values are printed, for example Left_AP_RSSI -40 and Right_AP_RSSI
            /// -52 give "-40,-52"; the PTP values are left out.
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(this.Left_AP_RSSI).Append(",");
                sb.Append(this.Right_AP_RSSI);

                return sb.ToString();
            }

            /// <summary>
            /// Judged only on the AP fields: both zero counts as empty even if the PTP fields hold
            /// values.
            /// </summary>
            public bool isEmpty()
            {
                return this.Left_AP_RSSI == 0 && this.Right_AP_RSSI == 0;
            }


        }
    }

    public class AW_WIN_SPP
    {
        private LogBinMsg _log = LogBinMsg.getLog();
        /// <summary>
        /// These two fields are filled after each successful write. On failure, Headset_new_version
        /// instead carries the "Update Fail : " text. clearUpdateInfo resets both.
        /// </summary>
        public String Headset_old_version = "";
        public String Headset_new_version = "";
        /// <summary>
        /// Slots 1 and 2 are filled by the setters in any side order. _rif_headset_left and
        /// _rif_headset_right are derived from them by checkImage and point to the same objects.
        /// </summary>
        private ReadImageFile _rif_headset1;
        private ReadImageFile _rif_headset2;
        private ReadImageFile _rif_headset_left;
        private ReadImageFile _rif_headset_right;
        private ReadImageFile _rif_audio_data;

        /// <summary>
        /// Set when a headset or audio write throws. Only clearUpdateInfo sets it back to false.
        /// </summary>
        public bool IsUpdateFailHeadset;

        private String _updateStepInfo = "";
        /// <summary>
        /// Denominator for getProgress. It holds the length of the image being written at the
        /// moment, not the sum over both earbuds.
        /// </summary>
        private int _total_image_length;
        /// <summary>
        /// True once the first earbud finished, which adds 50 to getProgressGRS for the second
        /// write.
        /// </summary>
        private bool _is_one_headset_ok;
        private int _total_image_length_grs;

        /// <summary>
        /// Set only after writeFlashOTA2 returns. update and update_ex throw "NO Update" when it is
        /// still false.
        /// </summary>
        private bool _has_update = false;
        private DeviceObj _dev = new DeviceObj();
        private BluetoothClient _bc;

        /// <summary>
        /// Static, so it goes to DeviceObj as a whole and not to this instance's device.
        /// </summary>
        public static void abort()
        {
            DeviceObj.abort();
        }



        /// <summary>
        /// 檢查指定藍牙設備位址是否已經連線
        /// </summary>
        /// <returns>true:已經連線，false:尚未連線</returns>
        public bool isConnected(string bd_addr1)
        {

            // Parses the text address, reverses the byte order and joins the hex digits without
            // dashes so it can be compared with DeviceAddress.ToString(). For example, parsed
            // bytes 11 22 33 44 55 66 become "665544332211".
            string bd_addr2 = null;
            try
            {
                byte[] addr = Utils.toBdAddr(bd_addr1);
                Array.Reverse(addr);
                bd_addr2 = BitConverter.ToString(addr).Replace("-", "");

            }
            catch (Exception ex)
            {
                // An unparsable address is logged and reported as not connected instead of
                // throwing.
                _log.writeError(ex);
                return false;
            }

            List<BluetoothDeviceInfo> btDevList = AW_WIN_SPP.GetPairedDevices();
            BluetoothDeviceInfo info2 = null;
            foreach (BluetoothDeviceInfo info1 in btDevList)
            {
                _log.log("DeviceAddress=" + info1.DeviceAddress);
                if (info1.DeviceAddress.ToString().Equals(bd_addr2))
                {
                    info2 = info1;
                    break;
                }
            }

            // Only paired devices are searched, so an unpaired address always gives false.
            if (info2 == null)
            {
                return false;
            }

            _log.log("isConnected(" + bd_addr1 + ")=" + info2.Connected.ToString());


            return info2.Connected;


        }

        /// <summary>
        /// Return codes: 0 means opened, -4 means the address could not be parsed, -2 means it is
        /// not among the paired devices, -3 means the device gave no answer to the OTA handshake,
        /// and -1 means any other failure, for example Connect throwing.
        /// </summary>
        public int open_ex(string bd_addr1)
        {
           
            if (_dev.isOpen())
            {
                _dev.close(false);
            }

            string bd_addr2 = null;
            try
            {
                byte[] addr = Utils.toBdAddr(bd_addr1);
                Array.Reverse(addr);
                bd_addr2 = BitConverter.ToString(addr).Replace("-", "");

            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                return -4;
            }


            _log.log("bd_addr1=" + bd_addr1);
            _log.log("bd_addr2=" + bd_addr2);

            List<BluetoothDeviceInfo> btDevList = AW_WIN_SPP.GetPairedDevices();
            BluetoothDeviceInfo info2 = null;
            foreach (BluetoothDeviceInfo info1 in btDevList)
            {
                _log.log("DeviceAddress=" + info1.DeviceAddress);
                if (info1.DeviceAddress.ToString().Equals(bd_addr2))
                {
                    info2 = info1;
                    break;
                }
            }
            
            if (info2 == null)
            {
                return -2;
            }

            // DefaultTimeout is static, so this 25000 applies to later reads on every instance,
            // not just this connection.
            ResReadInfo.DefaultTimeout = 25000;
            _log.log("DefaultTimeout=" + ResReadInfo.DefaultTimeout);
            
            try
            {

                this.open(info2);
                return 0;
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                if (ex.Message == null)
                {
                    return -1;
                }

                // Matches the exact text that open(BluetoothDeviceInfo) throws when either
                // handshake command fails.
                if (ex.Message.Equals("no response"))
                {
                    return -3;
                }
                return -1;

            }


        }

        /// <summary>
        /// Connects to the serial-port service and hands the network stream to the device. It then
        /// needs OTA mode to be confirmed before the read-max-length command (arguments 640 and
        /// 2680) is sent; either failure throws "no response".
        /// </summary>
        public void open(BluetoothDeviceInfo bdi)
        {
            if (_dev.isOpen())
            {
                _dev.close(false);
            }

            _bc = new BluetoothClient();
            _bc.Connect(bdi.DeviceAddress, BluetoothService.SerialPort);
            NetworkStream stream = _bc.GetStream();
            _dev.enableNetworkStreamMode(stream);

            if (!_dev.send_OTA_MODE(true))
            {
                throw new Exception("no response");
            }


            if (!_dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(8 * 80, 40 * 67).IS_OK)
            {
                throw new Exception("no response");
            }

        }

        /// <summary>
        /// Same handshake as the Bluetooth overload, but over a COM port. Any failure here closes
        /// both the client and the device before rethrowing.
        /// </summary>
        public void open(String com, int baudrate = 115200)
        {
            
            try
            {

                if (_dev.isOpen())
                {
                    _dev.close(false);
                }

                _dev.openSPP(com, baudrate, true);

                if (!_dev.send_OTA_MODE(true))
                {
                    throw new Exception("no response");
                }


                if (!_dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(8 * 80, 40 * 67).IS_OK)
                {
                    throw new Exception("no response");
                }

            }
            catch (Exception ex)
            {
                this.close();
                throw ex;
            }


            return;
        }

        public AW_SPP.GRS_STATUS AW_SPP_GET_GRS_STATUS()
        {
            return (AW_SPP.GRS_STATUS)_dev.send_OTA_CMD_GRS_STATUS(3000);
        }

        public String AW_GET_VERSION(string name)
        {

            // name must be an ImageName member name; its signature selects which image's version
            // the device is asked for.
            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));

            return _dev.readImageVersion(signature);

        }

        public void AW_MMI_POWER_OFF()
        {
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS, null, 2000);
        }

        /// <summary>
        /// Sends the OTA reboot command with 100 and 3000 instead of the MMI command that
        /// AW_MMI_POWER_OFF uses.
        /// </summary>
        public void AW_MMI_POWER_OFF_PAU16xx()
        {
            _dev.send_OTA_CMD_REBOOT(100, 3000);
        }

        public String AW_GET_CUST_VERSION(string name)
        {
            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            return _dev.readCustomer_Defined_Version(signature);
        }

        /// <summary>
        /// An empty reply gives UInt32.MaxValue as a "not available" marker. Otherwise the bytes
        /// are reversed before BitConverter reads them, so on a little-endian host 01 02 03 04
        /// becomes 0x01020304. At least four bytes are needed, or ToUInt32 throws.
        /// </summary>
        public uint AW_GET_CUST_VERSION_UINT(string name)
        {
            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            var bytes = _dev.readCustomer_Defined_Version_bytes(signature);
            if (bytes.Length == 0)
            {
                return UInt32.MaxValue;
            }

            Array.Reverse(bytes);
            var ver = BitConverter.ToUInt32(bytes, 0);

            return ver;
        }

        /// <summary>
        /// Takes the lowest customer version across these five images. An image with an empty reply
        /// yields MaxValue and so never lowers the result; if all are empty, MaxValue is returned.
        /// Example: 0x01020304 and 0x01020200 with three empty replies give 0x01020200.
        /// </summary>
        public uint AW_GET_CUST_VERSION_SMALLEST_UINT()
        {
            string[] items = new string[] { "MCU_CODE", "DSP_CODE", "DHA_CODE", "CUST_DEFAULT", "DSP_PARAM" };

            uint min = UInt32.MaxValue;

            foreach (string name in items)
            {
                uint ver = AW_GET_CUST_VERSION_UINT(name);
                if (ver < min)
                    min = ver;
            }

            return min;


        }


        /// <summary>
        /// Reads from the loaded file, not the device; throws when slot 1 holds no image.
        /// </summary>
        public String getImageFile1CustVersion(string name)
        {
            if(this._rif_headset1 == null)
            {
                throw new Exception("image not found");
            }

            return getImageFileCustVersion(this._rif_headset1, name);


        }

        public String getImageFile2CustVersion(string name)
        {
            if (this._rif_headset2 == null)
            {
                throw new Exception("image not found");
            }

            return getImageFileCustVersion(this._rif_headset2, name);


        }

        /// <summary>
        /// Throws "&lt;name&gt; not found" when the file lacks that image, instead of returning an
        /// empty string as AW_UTIL does.
        /// </summary>
        private String getImageFileCustVersion(ReadImageFile rif, string name)
        {

            if(rif != null)
            {
                FileSystemTable.ImageName image = (FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name);
                ReadImageFile.ImageInfo ii = rif.getImageInfo(image);
                if (ii != null)
                {
                    return Utils.uintToVersionText(ii.customer_version);
                }

                throw new Exception(name + " not found");
            }
            else
            {
                throw new Exception("image not found");
            }



           
        }



        /// <summary>
        /// Asks the system afresh on each call; isConnected and open_ex both rely on this list.
        /// </summary>
        public static List<BluetoothDeviceInfo> GetPairedDevices()
        {
            List<BluetoothDeviceInfo> list = new List<BluetoothDeviceInfo>();

            BluetoothDeviceInfo[] arr = BluetoothClient.GetPairedDevices();
            foreach (BluetoothDeviceInfo info in arr)
            {
                list.Add(info);
            }

            return list;


        }



        /// <summary>
        /// Probes ports in the order from Utils.getPortSorted at the given baud rate and returns
        /// whatever port DetectSPPComPort settled on.
        /// </summary>
        public static string detect_spp_com_port(int baudrate = 115200)
        {
            DetectSPPComPort detectSPP = new DetectSPPComPort(Utils.getPortSorted(), baudrate);
            return detectSPP.SPPComPort;
        }

        /// <summary>
        /// Two separate try blocks, so a failure closing the Bluetooth client still lets the device
        /// close. Errors are only logged, never thrown.
        /// </summary>
        public void close()
        {
            try
            {
                if (_bc != null)
                {
                    _bc.Close();
                }

                _bc = null;

            }
            catch (Exception ex)
            {
                _log.writeError(ex);
            }

            try
            {
                _dev.close(false);
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
            }

        }

        /// <summary>
        /// 開始 Log 記錄
        /// </summary>
        public void start_log()
        {
            // The name is timestamped to the second, so calls in different seconds write to
            // different files.
            string filename = "aw_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".txt";
            LogBinMsg.getLog().changeLogTextFilename(filename);
            // Turns off file splitting and turns logging on globally. These are static flags, so
            // other LogBinMsg users are affected too.
            LogBinMsg.IsSplitLogFile = false;
            LogBinMsg.DisableLog = false;
        }

        /// <summary>
        /// 關閉 Log 記錄
        /// </summary>
        public void close_log()
        {
            try
            {
                // Logging is disabled before the file is closed; any exception while closing is
                // swallowed.
                LogBinMsg.DisableLog = true;
                LogBinMsg.getLog().closeLogFile();
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// (完成版) 實際將 Image 刷進 Headset 內。
        /// </summary>
        public int update_ex()
        {

            // When only audio data is loaded, the headset path is skipped. Codes here: 0 means
            // success, -1 means no audio image (audio path), -5 means abort and -7 means on-call.
            // Other failures, including "NO Update", throw.
            if (this._rif_headset1 == null && this._rif_headset2 == null && this._rif_audio_data != null)
            {
                this._dev.OTA_PreSentCount = 0;
                return update_audio_data();
            }


            try
            {
                this.clearUpdateInfo();
                this.setStepInfo("CheckImage");
                this.checkImage();

                this._dev.OTA_PreSentCount = 0;
                _log.log("_dev.OTA_PreSentCount=" + _dev.OTA_PreSentCount);

                // Strips AUDIO_DATA from the headset images so getImageList in update_aw leaves it
                // out. These are the same objects as the slots, so the removal lasts for later
                // calls.
                if (this._rif_headset_left != null)
                {
                    this._rif_headset_left.remove(FileSystemTable.ImageName.AUDIO_DATA);
                }

                if (this._rif_headset_right != null)
                {
                    this._rif_headset_right.remove(FileSystemTable.ImageName.AUDIO_DATA);
                }


                this.update_aw();
            }
            catch (AW_HS_Oncall_Exception)
            {
                return -7;
            }
            catch (AW_Abort_Exception)
            {
                return -5;
            }

            // Reached only without an exception. Exceptions other than on-call and abort propagate
            // from update_aw with the "Update Fail : " prefix.
            if (!this._has_update)
            {
                throw new Exception("NO Update");
            }

            return 0;
        }

        /// <summary>
        /// (完成版) 實際將 Audio Data Image 刷進 Headset 內。
        /// </summary>
        public int update_audio_data()
        {
            if (_rif_audio_data == null)
            {
                return -1;
            }

            // A file in the audio slot is normally checked in setAWHeadsetAudioData; this guards
            // again before the write.
            if (_rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA) == null)
            {
                throw new Exception("No Audio Data Image");
            }

            List<ReadImageFile.ImageInfo> imageList = new List<ReadImageFile.ImageInfo>();
            imageList.Add(_rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA));

            this._total_image_length = 0;


            try
            {

                if (!_dev.isOpen())
                {
                    throw new Exception("No SPP Connection");
                }

                try
                {
                    // Sets the progress denominator and zeroes LoadedCount, so getProgress runs
                    // from 0 for this write.
                    this._total_image_length = this._rif_audio_data.getFullImageLength(false);
                    _dev.resetCount();
                    this.setStepInfo("VELVEREN Heaset (Audio Data) Updating...");

                    _dev.writeFlashOTA2(imageList);
                    this._has_update = true;
                }
                catch (Exception ex)
                {
                    // Records the failure for the caller, then rethrows. The outer handlers map
                    // on-call and abort to codes and wrap anything else, including "No SPP
                    // Connection", with the "Update Fail : " prefix.
                    this.IsUpdateFailHeadset = true;
                    Headset_new_version = "Update Fail : " + ex.Message;
                    throw ex;
                }
            }
            catch (AW_HS_Oncall_Exception)
            {
                return -7;
            }
            catch (AW_Abort_Exception)
            {
                return -5;
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                throw new Exception("Update Fail : " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Same flow as update_ex without the audio branch, the AUDIO_DATA removal, the
        /// OTA_PreSentCount reset or the code mapping. Here on-call and abort reach the caller as
        /// exceptions.
        /// </summary>
        public void update()
        {


            this.clearUpdateInfo();
            this.setStepInfo("CheckImage");
            this.checkImage();

            this.update_aw();

            if (!this._has_update)
            {
                throw new Exception("NO Update");
            }

        }


        /// <summary>
        /// 實際將 Image 刷進 Headset 內。
        /// </summary>
        private void update_aw()
        {
            // checkImage normally throws "No Image" before this point; this return only leaves
            // _has_update unchanged.
            if (this._rif_headset1 == null && this._rif_headset2 == null)
            {
                return;
            }

            this._total_image_length = 0;
            _total_image_length_grs = 0;
            _is_one_headset_ok = false;

            try
            {

                if (!_dev.isOpen())
                {
                    throw new Exception("No SPP Connection");
                }


                // Left and right are set by checkImage. Without it both are null, nothing is
                // written and the caller ends with "NO Update".
                if (this._rif_headset_left != null || this._rif_headset_right != null)
                {
                    try
                    {

                        bool isStereoChip = _dev.get_IS_Stereo();

                        GRS_STATUS gs = _dev.send_OTA_CMD_GRS_STATUS(3000);
                        ReadImageFile rif_s;
                        ReadImageFile rif_m;

                        // The earbud the link reports is written first with its own side's image
                        // (rif_s); the opposite side's image (rif_m) waits for a handover. For
                        // example, GRS_R writes the right image, then the left.
                        if (gs == GRS_STATUS.GRS_L || gs == GRS_STATUS.Standalone_L)
                        {
                            rif_s = this._rif_headset_left;
                            rif_m = this._rif_headset_right;
                        }
                        else if (gs == GRS_STATUS.GRS_R || gs == GRS_STATUS.Standalone_R)
                        {
                            rif_s = this._rif_headset_right;
                            rif_m = this._rif_headset_left;
                        }
                        else
                        {
                            rif_s = null;
                            rif_m = null;
                        }

                        Console.WriteLine("GRS_STATUS=" + gs);

                        if (rif_s != null)
                        {


                            // A stereo chip accepts only an image whose getDeviceLR is "Stereo"; a
                            // mono chip accepts either side.
                            if (isStereoChip && !rif_s.getDeviceLR().Equals("Stereo"))
                            {
                                throw new Exception("DUT is Stereo but image not Stereo");
                            }

                            this._total_image_length = rif_s.getFullImageLength(false);
                            // The GRS total is twice one image, so each earbud fills half.
                            // Example: a 100000-byte image gives 200000; with the first earbud
                            // done and 50000 loaded of the second, getProgressGRS returns 25 + 50
                            // = 75.
                            this._total_image_length_grs = _total_image_length * 2;
                            _dev.resetCount();
                            this.setStepInfo("Heaset (" + rif_s.getDeviceLR() + ") Updating...");

                            // checkImage guarantees MCU_CODE exists in this image. The old version
                            // is read from the device before the write overwrites it.
                            string hs_new_ver = Utils.uintToVersionText(rif_s.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                            string hs_old_ver = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                            _dev.writeFlashOTA2(rif_s.getImageList(false));

                            Headset_new_version = hs_new_ver;
                            Headset_old_version = hs_old_ver;

                            this._has_update = true;
                            // Zeroes LoadedCount so the second earbud's progress starts again from
                            // the 50 offset.
                            _dev.resetCount();
                            _is_one_headset_ok = true;

                        }

                        if (rif_m != null)
                        {

                            // The second earbud is written only in GRS states. In Standalone
                            // states, only the connected earbud is updated even when both images
                            // are loaded.
                            if (gs == GRS_STATUS.GRS_L || gs == GRS_STATUS.GRS_R)
                            {



                                // The device is put into OTA mode again before the 5-second
                                // handover. Afterwards, the status must be known and different
                                // from before the handover, or the second write is refused.
                                if (!_dev.send_OTA_MODE(true))
                                {
                                    throw new Exception("Enter OTA Mode Fail");
                                }


                                if (!_dev.send_OTA_CMD_HANDOVER(5 * 1000))
                                {
                                    throw new Exception("Handover Fail");
                                }

                                GRS_STATUS gs_new = _dev.send_OTA_CMD_GRS_STATUS(3000);
                                setStepInfo("Handover Successfully : " + gs + " => " + gs_new);

                                if (gs_new == GRS_STATUS.Unknow)
                                {
                                    throw new Exception("No Response after handover");
                                }

                                if (gs == gs_new)
                                {
                                    throw new Exception("Handover OK, But GRSS_Status not change");
                                }


                                this._total_image_length = rif_m.getFullImageLength(false);
                                this._total_image_length_grs = _total_image_length * 2;
                                _dev.resetCount();
                                this.setStepInfo("Heaset (" + rif_m.getDeviceLR() + ") Updating...");

                                string hs_new_ver = Utils.uintToVersionText(rif_m.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                                string hs_old_ver = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                                // Overwrites the version fields, so after a GRS update they show
                                // the second earbud's values.
                                _dev.writeFlashOTA2(rif_m.getImageList(false));
                                Headset_new_version = hs_new_ver;
                                Headset_old_version = hs_old_ver;

                                this._has_update = true;

                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        // Marks the failure, then rethrows so the outer handler can wrap it once
                        // with the "Update Fail : " prefix.
                        this.IsUpdateFailHeadset = true;
                        Headset_new_version = "Update Fail : " + ex.Message;
                        throw ex;
                    }
                }



            }
            catch (AW_HS_Oncall_Exception aex)
            {
                // On-call and abort are rethrown unwrapped so update_ex can map them to -7 and -5.
                throw aex;
            }
            catch (AW_Abort_Exception aex)
            {
                throw aex;
            }
            catch (Exception ex)
            {
                _log.writeError(ex);
                throw new Exception("Update Fail : " + ex.Message);
            }

        }

        /// <summary>
        /// The text is only printed to the console and kept for getUpdateStepInfo to poll.
        /// </summary>
        private void setStepInfo(string info)
        {
            _updateStepInfo = info;

            Console.WriteLine(_updateStepInfo);
        }

        /// <summary>
        /// Does not reset the progress totals or _is_one_headset_ok; update_aw does that itself.
        /// </summary>
        private void clearUpdateInfo()
        {
            Headset_old_version = "";
            Headset_new_version = "";
            IsUpdateFailHeadset = false;

            this._has_update = false;
        }

        public String getUpdateStepInfo()
        {
            return this._updateStepInfo;
        }

        /// <summary>
        /// Returns 0 before any write starts. Example: LoadedCount 25000 of 100000 gives
        /// round(25.0) = 25. In GRS writes it reports only the current earbud.
        /// </summary>
        public int getProgress()
        {
            int total = this._total_image_length;
            if (total == 0)
                return 0;

            return (int)(Math.Round((_dev.LoadedCount * 100.0) / total));
        }

        public int getProgressGRS()
        {
            int total = this._total_image_length_grs;
            if (total == 0)
                return 0;

            return (int)(Math.Round((_dev.LoadedCount * 100.0) / total)) + (_is_one_headset_ok ? 50 : 0);
        }

        /// <summary>
        /// 根據目前的左右耳機狀態，自動檢查 Image 檔案是否與目前耳機狀態相符
        /// </summary>
        public void checkImage()
        {
            // Clears the derived sides first, so a stale assignment from an earlier call cannot
            // survive a failed check.
            this._rif_headset_left = null;
            this._rif_headset_right = null;
            if (this._rif_headset1 == null && this._rif_headset2 == null)
            {
                throw new Exception("No Image");
            }


            // With two images they must be opposite sides; with one, its own isLeft decides the
            // side.
            if (this._rif_headset1 != null && this._rif_headset2 != null)
            {
                if (this._rif_headset1.isLeft() == this._rif_headset2.isLeft())
                {
                    throw new Exception("Headset1 image and Headset2 image should not be same side (" + (this._rif_headset1.isLeft() ? "Left" : "Right") + ")");
                }

            }

            // Read from the device, so the connection must already be open; the same chip ID is
            // checked against both images.
            UInt32 chipId = _dev.getChipID();

            if (this._rif_headset1 != null)
            {

                if (this._rif_headset1.isLeft())
                {
                    this._rif_headset_left = this._rif_headset1;
                }
                else
                {
                    this._rif_headset_right = this._rif_headset1;
                }

                ReadImageFile.ImageInfo ii = this._rif_headset1.getImageInfo(FileSystemTable.ImageName.MCU_CODE);
                if (ii == null)
                {
                    throw new Exception("NO MCU_CODE");
                }

                // Each image's MCU_CODE image_version must match the chip per VersionCheckUtil, or
                // the update stops here.
                if (!VersionCheckUtil.isChipIdMCUCodeMatch(chipId, ii.image_version))
                {
                    throw new Exception("Image file version and this Chip not match");
                }

            }

            if (this._rif_headset2 != null)
            {

                if (this._rif_headset2.isLeft())
                {
                    this._rif_headset_left = this._rif_headset2;
                }
                else
                {
                    this._rif_headset_right = this._rif_headset2;
                }

                ReadImageFile.ImageInfo ii = this._rif_headset2.getImageInfo(FileSystemTable.ImageName.MCU_CODE);
                if (ii == null)
                {
                    throw new Exception("NO MCU_CODE");
                }

                if (!VersionCheckUtil.isChipIdMCUCodeMatch(chipId, ii.image_version))
                {
                    throw new Exception("Image file version and this Chip not match");
                }

            }


        }


        /// <summary>
        /// 設置 Audio Data Image
        /// </summary>
        /// <param name="buf">Audio Data Image 的資料內容</param>
        /// <returns>為 Audio Data Image 的版本</returns>
        /// <exception cref="Exception">若 Image 不為 Audio Data Image 時</exception>
        public String setAWHeadsetAudioData(byte[] buf)
        {
            // Passing null empties the audio slot, which later makes update_audio_data return -1.
            if (buf == null)
            {
                this._rif_audio_data = null;
                return "";
            }

            ReadImageFile rif = new ReadImageFile(buf, true);
            if (rif.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA) == null)
            {
                throw new Exception("Not Audio Data Image");
            }

            this._rif_audio_data = rif;

            return "Audio Data  (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA).customer_version) + ")";
        }

        /// <summary>
        /// 設置 Headset Image
        /// </summary>
        /// <param name="buf">Image 的資料內容</param>
        /// <returns>為 Image Version 夾帶 Headset 的樣貌</returns>
        /// <exception cref="Exception">若 Image 不為 VELVEREN Headset Image</exception>
        public String setAWHeadsetImage(byte[] buf)
        {
            // A full image goes to slot 1; anything else is tried as audio data and throws if it
            // is not. Slot 1 is cleared in both cases.
            ReadImageFile rif = new ReadImageFile(buf, true);

           

            this._rif_headset1 = null;

            if (rif.isFullImage())
            {
                this._rif_headset1 = rif;

                return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";

            }
            else
            {
                return this.setAWHeadsetAudioData(buf);
            }

        }

        /// <summary>
        /// 設置 Headset Image
        /// </summary>
        /// <param name="filename">Image 檔的路徑</param>
        /// <returns>為 Image Version 夾帶 Headset 的樣貌</returns>
        /// <exception cref="Exception">若 Image 不為 VELVEREN Headset Image</exception>
        public String setAWHeadsetImage1(String filename)
        {
            // A null or missing path empties the slot and returns an empty string instead of
            // throwing.
            if (filename == null || !File.Exists(filename))
            {

                this._rif_headset1 = null;
                return "";
            }


            ReadImageFile rif = new ReadImageFile(System.IO.File.ReadAllBytes(filename), true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not VELVEREN Headset Image File");
            }

            this._rif_headset1 = rif;
            this._rif_headset1.filename = filename;

            return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }

        /// <summary>
        /// 設置 Headset Image 
        /// </summary>
        /// <param name="filename">Image 檔的路徑</param>
        /// <returns>為 Image Version 夾帶 Headset 的樣貌</returns>
        /// <exception cref="Exception">若 Image 不為 VELVEREN Headset Image</exception>
        public String setAWHeadsetImage2(String filename)
        {
            if (filename == null || !File.Exists(filename))
            {

                this._rif_headset2 = null;
                return "";
            }

            ReadImageFile rif = new ReadImageFile(System.IO.File.ReadAllBytes(filename), true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not VELVEREN Headset Image File");
            }

            this._rif_headset2 = rif;
            this._rif_headset2.filename = filename;

            return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }

    }
}
