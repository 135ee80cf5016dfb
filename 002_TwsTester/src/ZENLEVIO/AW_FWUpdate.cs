/*
 * Updates firmware on a headset, its dongle and the USB receiver behind them, and reports step
 * messages, progress and old and new versions. Callers register image files with the set methods,
 * then call update. A run clears the previous results and checks the registered images. It then
 * writes the headset and dongle images over a HID link through DeviceObj, closes that link, and
 * updates the receiver through RcvLib or an external downloader, depending on the detected
 * receiver type. Step text reaches the event and getUpdateStepInfo, and getProgress compares
 * DeviceObj's loaded count with the length of the image being written.
 */
using VELROVIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using TwsTester;
using TwsTester.enum_struct;
using TwsTester.hid;

namespace ZENLEVIO
{
    /// <summary>
    /// Holds one update session in instance fields; getDefault hands out a shared instance created
    /// when the type is first used.
    /// </summary>
    public class AW_FWUpdate
    {
        /// <summary>
        /// Errors from failing steps are written here before they are rethrown or swallowed.
        /// </summary>
        private LogBinMsg _log = LogBinMsg.getLog();
        /// <summary>
        /// Passed with PIDs to every HID_LIST lookup in this class to limit which devices are
        /// enumerated; both entries hold the same value.
        /// </summary>
        public static readonly ushort[] VIDs = new ushort[2]
        {
      1133,
      1133
        };
        /// <summary>
        /// Filters device enumeration together with VIDs; the values equal PID_RTK and PID_HOLTEK,
        /// which check_rtk_holtek compares with the connected device.
        /// </summary>
        public static readonly ushort[] PIDs = new ushort[2]
        {
      2763,
      2783
        };
        /// <summary>
        /// Started by update_rtk_exe with a relative name and working directory ".", so it is
        /// looked for next to the process's current directory.
        /// </summary>
        private string RTK_FW_UPDATE_EXE = "FWupdate.exe";
        /// <summary>
        /// File.Exists checks this relative name against the current directory before any
        /// downloader run, while each run sets its working directory to the image's folder.
        /// </summary>
        private string YUI_HID_DOWNLOADER = "YST USB Image HID Downloader.exe";
        public static readonly ushort PID_RTK = 2763;
        public static readonly ushort PID_HOLTEK = 2783;
        /// <summary>
        /// Sub-images whose customer versions are compared to find the smallest; each name goes
        /// through Enum.Parse, so every entry must exactly match a FileSystemTable.ImageName member
        /// or the parse throws.
        /// </summary>
        private static readonly string[] IMAGE_NAME_VERSION = new string[6]
        {
      "MCU_CODE",
      "DSP_CODE",
      "DHA_CODE",
      "CUST_DEFAULT",
      "DSP_PARAM",
      "AUDIO_DATA"
        };
        /// <summary>
        /// Created at type initialisation and returned by getDefault.
        /// </summary>
        private static AW_FWUpdate _AW_FWUpdate = new AW_FWUpdate();
        /// <summary>
        /// The two registered image slots; they keep their content between runs until cleared or
        /// replaced.
        /// </summary>
        private TwsTester.ota_rd.ReadImageFile _rif_file1;
        private TwsTester.ota_rd.ReadImageFile _rif_file2;
        /// <summary>
        /// What checkImage accepted for the current run; update_aw and check_rtk_holtek read only
        /// these two, not the slots.
        /// </summary>
        private TwsTester.ota_rd.ReadImageFile _rif_headset;
        private TwsTester.ota_rd.ReadImageFile _rif_dongle;
        /// <summary>
        /// Receiver image paths; null means the receiver is not updated in this run.
        /// </summary>
        private string _filename_rtk_fw;
        private string _filename_holtek_fw;
        /// <summary>
        /// Sends the OTA commands, over _hid once connectHid has called enableHIDMode.
        /// </summary>
        private DeviceObj _dev = new DeviceObj();
        private HID _hid = new HID();
        /// <summary>
        /// Byte length of the image now being written; getProgress divides by it and treats zero as
        /// no write in progress.
        /// </summary>
        private int _total_image_length;
        /// <summary>
        /// Device record chosen by checkHIDType; its VID and PID are formatted into the Holtek
        /// downloader arguments.
        /// </summary>
        private HID_LIST.HID_Info _hid_info = new HID_LIST.HID_Info();
        /// <summary>
        /// Receiver type found by checkHIDType; none means not yet detected, and closeHid sets it
        /// back to none.
        /// </summary>
        private HID.VendorType _vendorType = HID.VendorType.none;
        /// <summary>
        /// The fail flags and version strings are reset at the start of each run and filled as each
        /// stage finishes; on failure, the matching new-version string holds a fail text instead of
        /// a version.
        /// </summary>
        public bool IsUpdateFailHeadset;
        public bool IsUpdateFailDongle;
        public bool IsUpdateFailUSB;
        private string _updateStepInfo = "";
        public string Headset_old_version = "";
        public string Headset_new_version = "";
        public string Dongle_old_version = "";
        public string Dongle_new_version = "";
        public string USB_old_version = "";
        public string USB_new_version = "";

        public delegate void FWUpdateMessageEventHandler(string msg);

        public event AW_FWUpdate.FWUpdateMessageEventHandler onFWUpdateMessageEvent;

        public static AW_FWUpdate getDefault() => AW_FWUpdate._AW_FWUpdate;

        public bool HasUpdateFail => this.IsUpdateFailHeadset || this.IsUpdateFailDongle || this.IsUpdateFailUSB;

        /// <summary>
        /// True once any stage has stored an old version, a new version or a fail text, because
        /// every one of them starts empty.
        /// </summary>
        public bool hasUpdateInfo() => this.Headset_old_version.Length > 0 || this.Headset_new_version.Length > 0 || this.Dongle_old_version.Length > 0 || this.Dongle_new_version.Length > 0 || this.USB_old_version.Length > 0 || this.USB_new_version.Length > 0;

        /// <summary>
        /// Clears only the slot; _rif_headset keeps its value until the next checkImage rebuilds
        /// it.
        /// </summary>
        public void clearAWHeadsetImage1() => this._rif_file1 = null;

        public void clearAWHeadsetImage2() => this._rif_file2 = null;

        /// <summary>
        /// A null or missing path clears the slot instead of throwing. An existing file is parsed
        /// by the byte-array overload, which throws before assigning, so a rejected file leaves the
        /// previous image in place.
        /// </summary>
        public void setAWHeadsetImage1(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                this._rif_file1 = null;
            }
            else
            {
                this.setAWHeadsetImage1(File.ReadAllBytes(filename));
                if (this._rif_file1 == null)
                    return;
                this._rif_file1.filename = filename;
            }
        }

        /// <summary>
        /// Checks run in order: full image, presence of MCU_CODE, then the headset version test on
        /// MCU_CODE's image_version; _rif_file1 is replaced only when all of them pass.
        /// </summary>
        public void setAWHeadsetImage1(byte[] data)
        {
            TwsTester.ota_rd.ReadImageFile readImageFile = new TwsTester.ota_rd.ReadImageFile(data, true);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Image");
            if (readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "No MCU Code");
            string imageVersion = readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!VersionCheckUtil.is279Cimage_headset(imageVersion))
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Headset Image : " + imageVersion);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Headset Image File");
            this._rif_file1 = readImageFile;
        }

        /// <summary>
        /// Same flow as setAWHeadsetImage1, for the second slot; the byte-array overload validates
        /// it with the dongle version test.
        /// </summary>
        public void setAWHeadsetImage2(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                this._rif_file2 = null;
            }
            else
            {
                this.setAWHeadsetImage2(File.ReadAllBytes(filename));
                if (this._rif_file2 == null)
                    return;
                this._rif_file2.filename = filename;
            }
        }

        /// <summary>
        /// The image is accepted only when MCU_CODE's image_version passes is279Cimage_dongle.
        /// </summary>
        public void setAWHeadsetImage2(byte[] data)
        {
            TwsTester.ota_rd.ReadImageFile readImageFile = new TwsTester.ota_rd.ReadImageFile(data, true);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Image");
            if (readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "No MCU Code");
            string imageVersion = readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!VersionCheckUtil.is279Cimage_dongle(imageVersion))
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Headset Image : " + imageVersion);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Headset Image File");
            this._rif_file2 = readImageFile;
        }

        /// <summary>
        /// Validates a receiver image by running the downloader in /e mode from the image's folder
        /// and reading the versions it prints. If no firmware version is printed, the file is
        /// rejected and the previously set path stays in place.
        /// </summary>
        public void setHoltekDongleImage(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                this._filename_holtek_fw = null;
            }
            else
            {
                // The downloader must exist before any file can be accepted; a null or missing
                // image path clears the setting without this check.
                if (!File.Exists(this.YUI_HID_DOWNLOADER))
                    throw new AW_Exception(AW_ErrorCode.update_usb_fail, this.YUI_HID_DOWNLOADER + " not found");
                FileInfo fileInfo = new FileInfo(filename);
                string fwVersion = "";
                string custVersion = "";
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = this.YUI_HID_DOWNLOADER;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.WorkingDirectory = fileInfo.DirectoryName;
                    // Only the bare file name is passed because the working directory is set to
                    // the file's own folder.
                    process.StartInfo.Arguments = "/script \"" + fileInfo.Name + "\" /e";
                    process.Start();
                    // Reads until the output stream closes. A line starting with AP Firmware
                    // Version gives the trimmed text after its first colon, and a line containing
                    // Cust. Version fills custVersion the same way; later matches overwrite
                    // earlier ones.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        Console.WriteLine(line);
                        if (line.Trim().StartsWith("AP Firmware Version") && line.IndexOf(":") != -1)
                            fwVersion = line.Substring(line.IndexOf(":") + 1).Trim();
                        else if (line.IndexOf("Cust. Version") != -1 && line.IndexOf(":") != -1)
                            custVersion = line.Substring(line.IndexOf(":") + 1).Trim();
                    }
                }
                // Only the firmware version decides acceptance; an empty custVersion is reported
                // but does not reject the file.
                if (fwVersion.Length == 0)
                    throw new AW_Exception(AW_ErrorCode.not_usb_image, "Not USB image");
                this.setStepInfo(fileInfo.Name + " : FW Version=" + fwVersion);
                this.setStepInfo(fileInfo.Name + " : Cust. Version=" + custVersion);
                this._filename_holtek_fw = filename;
            }
        }

        /// <summary>
        /// Only checks that the file exists; its contents are not examined until the update runs.
        /// </summary>
        public void setRTKDongleImage(string filename)
        {
            if (filename == null || !File.Exists(filename))
                this._filename_rtk_fw = null;
            else
                this._filename_rtk_fw = filename;
        }

        /// <summary>
        /// Needs at least one of the four inputs. It rebuilds _rif_headset and _rif_dongle from the
        /// slots on every run and checks the version family again. A slot whose image lacks
        /// MCU_CODE is left out instead of rejected.
        /// </summary>
        private void checkImage()
        {
            if (this._rif_file1 == null && this._rif_file2 == null && this._filename_rtk_fw == null && this._filename_holtek_fw == null)
                throw new AW_Exception(AW_ErrorCode.no_image, "no_image");
            this._rif_headset = null;
            this._rif_dongle = null;
            if (this._rif_file1 != null && this._rif_file1.getImageInfo(FileSystemTable.ImageName.MCU_CODE) != null)
            {
                string headsetVersion = this._rif_file1.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
                if (!VersionCheckUtil.is279Cimage_headset(headsetVersion))
                    throw new AW_Exception(AW_ErrorCode.not_headset_image, "not headset image : " + headsetVersion);
                this._rif_headset = this._rif_file1;
            }
            // Returning here leaves _rif_dongle null when there is no second image or it has no
            // MCU_CODE.
            if (this._rif_file2 == null || this._rif_file2.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
                return;
            string dongleVersion = this._rif_file2.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!VersionCheckUtil.is279Cimage_dongle(dongleVersion))
                throw new AW_Exception(AW_ErrorCode.not_dongle_image, "not dongle image : " + dongleVersion);
            this._rif_dongle = this._rif_file2;
        }

        public bool IsConnected => this._hid.IsConnected;

        /// <summary>
        /// VID and PID throw lost_connection instead of returning a value while the link is down,
        /// so check_rtk_holtek is only reached after connectHid.
        /// </summary>
        public ushort VID
        {
            get
            {
                if (!this.IsConnected)
                    throw new AW_Exception(AW_ErrorCode.lost_connection, "lost_connection");
                return this._hid.VID;
            }
        }

        public ushort PID
        {
            get
            {
                if (!this.IsConnected)
                    throw new AW_Exception(AW_ErrorCode.lost_connection, "lost_connection");
                return this._hid.PID;
            }
        }

        /// <summary>
        /// Detects the receiver type if needed, then tries each matching path in turn: connect,
        /// switch _dev to HID mode, and send READ_MAX_LEN, retried once. The first path that
        /// answers ends the method. Each failure is logged, and after all paths fail the last error
        /// becomes create_connection_fail.
        /// </summary>
        public void connectHid()
        {
            if (this._hid.IsConnected)
                return;
            if (this._vendorType == HID.VendorType.none)
                this.checkHIDType();
            // AWTXhm is accepted for a connection here even though update_usb does nothing for
            // that type.
            if (this._vendorType != HID.VendorType.RTK && this._vendorType != HID.VendorType.AWTXh && this._vendorType != HID.VendorType.AWTXhm)
                throw new AW_Exception(AW_ErrorCode.device_not_found, "no device found");
            Dictionary<string, string> hidDeviceByType = HID_LIST.GetHidDeviceByType(this._vendorType, AW_FWUpdate.VIDs, AW_FWUpdate.PIDs);
            Exception exception = null;
            foreach (string path in hidDeviceByType.Keys)
            {
                this._log.log("try_path=" + path);
                try
                {
                    this._hid.connect(path, this._vendorType);
                    this._dev.enableHIDMode(this._hid);
                    if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240U, 1000).IS_OK)
                    {
                        this._log.log("retry_first_command==============================");
                        if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240U, 1000).IS_OK)
                            throw new Exception("No Response");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    this._log.writeError(ex);
                    exception = ex;
                }
            }
            // When the lookup returns no paths, the loop never runs and exception stays null, so
            // the method returns without a connection and without throwing.
            if (exception != null)
            {
                this._log.writeError(exception);
                throw new AW_Exception(AW_ErrorCode.create_connection_fail, "create connection fail");
            }
        }

        /// <summary>
        /// Resets the vendor type first so the next connectHid detects the receiver again; errors
        /// while closing are logged and swallowed, which lets update_aw call this from its finally
        /// block.
        /// </summary>
        public void closeHid()
        {
            try
            {
                this._vendorType = HID.VendorType.none;
                this._hid.close();
                this._dev.close(false);
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
            }
        }

        /// <summary>
        /// The text is stored for getUpdateStepInfo even when null or empty, but the event fires
        /// only for non-empty text.
        /// </summary>
        private void setStepInfo(string info)
        {
            this._updateStepInfo = info;
            if (this._updateStepInfo == null || this._updateStepInfo.Length == 0)
                return;
            this.onFWUpdateMessageEvent?.Invoke(info);
        }

        /// <summary>
        /// These compare the device reply with Remote and Connected; any other reply counts as
        /// false.
        /// </summary>
        private bool isRemote() => this._dev.send_REMOTE_GET_MODE(1500) == AW_HID_OTA.HID_Mode.Remote;

        private bool isConnected() => this._dev.send_REMOTE_GET_CONNECT_STATUS(3000) == AW_HID_OTA.HID_Connection_Status.Connected;

        /// <summary>
        /// Checks each image about to be written against the connected receiver's PID, using that
        /// image's smallest customer version.
        /// </summary>
        private void check_rtk_holtek()
        {
            if (this._rif_headset != null)
            {
                this.check_rtk_holtek(AW_FWUpdate.AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(this._rif_headset));
            }
            if (this._rif_dongle == null)
                return;
            this.check_rtk_holtek(AW_FWUpdate.AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(this._rif_dongle));
        }

        /// <summary>
        /// The top byte of the version must match the receiver family: RTK needs it below 100,
        /// Holtek needs 100 or more, and other PIDs pass. For example, 0x63010000 &gt;&gt; 24 = 99
        /// passes for RTK and fails for Holtek, while 0x64000000 &gt;&gt; 24 = 100 does the
        /// opposite.
        /// </summary>
        private void check_rtk_holtek(uint file_version)
        {
            if (this.PID == AW_FWUpdate.PID_RTK)
            {
                if (file_version >> 24 >= 100)
                    throw new AW_Exception(AW_ErrorCode.image_version_error, "RTK USB : First byte of version should be < 100");
            }
            else if (this.PID == AW_FWUpdate.PID_HOLTEK && file_version >> 24 < 100)
                throw new AW_Exception(AW_ErrorCode.image_version_error, "Holtek USB : First byte of version should be >= 100");
        }

        /// <summary>
        /// Does nothing without a headset or dongle image. The headset is written in remote mode
        /// and needs the dongle to report a connected headset; the dongle is then written in local
        /// mode. The finally block closes the link, which also resets _vendorType.
        /// </summary>
        private void update_aw()
        {
            if (this._rif_headset == null && this._rif_dongle == null)
                return;
            this._total_image_length = 0;
            try
            {
                this.setStepInfo("Connect HID");
                this.connectHid();
                this.check_rtk_holtek();
                if (this._rif_headset != null)
                {
                    if (!this.isConnected())
                        throw new AW_Exception(AW_ErrorCode.headset_not_in_dongle, "headset is not in dongle");
                    // Switches to remote, waits a second, then probes with READ_MAX_LEN using a
                    // longer wait before checking the mode again.
                    if (!this.isRemote())
                    {
                        this.setStepInfo("Change To Remote");
                        this._dev.send_REMOTE_SET_MODE(true, 1200);
                        Thread.Sleep(1000);
                        if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240U, 2680).IS_OK)
                            throw new Exception("lost connection");
                    }
                    if (!this.isRemote())
                        throw new AW_Exception(AW_ErrorCode.headset_not_in_dongle, "headset is not in dongle");
                    try
                    {
                        // The length is set and the counter reset before the write, so getProgress
                        // reports this image from zero.
                        this._total_image_length = this._rif_headset.getFullImageLength(false);
                        this._dev.resetCount();
                        this.setStepInfo("AW Heaset Updating...");
                        // The new version comes from the file's MCU_CODE customer version and the
                        // old one is read from the device before writing; both fields are set only
                        // after the write returns.
                        string newVersion = Utils.uintToVersionText(this._rif_headset.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                        string oldVersion = this._dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);
                        this._dev.writeFlashOTA2(this._rif_headset.getImageList(false));
                        this.Headset_new_version = newVersion;
                        this.Headset_old_version = oldVersion;
                    }
                    catch (Exception ex)
                    {
                        // Any failure during the headset write is reported as lost connection, and
                        // the dongle is not attempted after it.
                        this.IsUpdateFailHeadset = true;
                        this.Headset_new_version = "Update Fail : lost connection";
                        this._log.writeError(ex);
                        throw new AW_Exception(AW_ErrorCode.lost_connection, "lost connection");
                    }
                }
                // The dongle write needs local mode; still being remote after one switch attempt
                // aborts the run.
                if (this._rif_dongle != null)
                {
                    if (this.isRemote())
                    {
                        this.setStepInfo("Change To Local");
                        this._dev.send_REMOTE_SET_MODE(false, 1200);
                        Thread.Sleep(1000);
                    }
                    if (this.isRemote())
                    {
                        this._log.log("Can not change to local mode");
                        throw new AW_Exception(AW_ErrorCode.lost_connection, "lost connection");
                    }
                    try
                    {
                        // Local mode is sent once more here; a failure is only reported as a step
                        // message and the write still goes ahead.
                        this._dev.send_REMOTE_SET_MODE(false, 1200);
                        this.setStepInfo("Change To Local");
                    }
                    catch (Exception ex)
                    {
                        this.setStepInfo("Change To Local fail : " + ex.Message);
                        this._log.writeError(ex);
                    }
                    try
                    {
                        this._total_image_length = this._rif_dongle.getFullImageLength(false);
                        this._dev.resetCount();
                        this.setStepInfo("AW Dongle Updating...");
                        string newVersion = Utils.uintToVersionText(this._rif_dongle.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                        string oldVersion = this._dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);
                        this._dev.writeFlashOTA2(this._rif_dongle.getImageList(false));
                        this.Dongle_new_version = newVersion;
                        this.Dongle_old_version = oldVersion;
                    }
                    catch (Exception ex)
                    {
                        this.IsUpdateFailDongle = true;
                        this.Dongle_new_version = "Update Fail : lost connection";
                        this._log.writeError(ex);
                        throw new AW_Exception(AW_ErrorCode.lost_connection, "lost connection");
                    }
                }
            }
            finally
            {
                this.closeHid();
            }
        }

        /// <summary>
        /// Reads the receiver version, writes the file through RcvLib.UpdateFW and reads the
        /// version again. The first read is outside the try, so its exceptions reach update_usb
        /// unchanged; a false result or any later exception becomes a plain Exception with a fixed
        /// message.
        /// </summary>
        private void update_rtk_dll()
        {
            if (this._filename_rtk_fw == null)
                return;
            this.USB_old_version = RcvLib.GetDevFirmwareInfo();
            this.setStepInfo("USB_old_version=" + this.USB_old_version);
            this.setStepInfo("RTK Dongle Updating : " + new FileInfo(this._filename_rtk_fw).Name);
            try
            {
                bool success = RcvLib.UpdateFW(this._filename_rtk_fw);
                Console.WriteLine("UpdateFW_result=" + success.ToString());
                if (!success)
                    throw new Exception("Update RTK USB FW Fail");
                this.USB_new_version = RcvLib.GetDevFirmwareInfo();
                this.setStepInfo("USB_new_version=" + this.USB_new_version);
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
                throw new Exception("Update RTK USB FW Fail");
            }
        }

        /// <summary>
        /// Copies the image into the current directory under its name prefixed with a
        /// yyyyMMdd_HHmmss timestamp and runs the updater there on the copy. The copy is deleted in
        /// finally whether or not the update succeeded. Every output line becomes a step message,
        /// and success requires the exact line USB FW Download Success.
        /// </summary>
        private void update_rtk_exe()
        {
            if (this._filename_rtk_fw == null)
                return;
            FileInfo fileInfo = new FileInfo(this._filename_rtk_fw);
            Console.WriteLine(fileInfo.FullName);
            Console.WriteLine(fileInfo.Name);
            // The name is relative, so the copy lands in the current directory, which is the
            // updater's working directory.
            string copyName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + fileInfo.Name;
            if (File.Exists(copyName))
                File.Delete(copyName);
            File.Copy(fileInfo.FullName, copyName, true);
            this.setStepInfo("RTK Dongle Updating : " + copyName);
            this.USB_old_version = RcvLib.GetDevFirmwareInfo();
            this.setStepInfo("USB_old_version=" + this.USB_old_version);
            try
            {
                bool success = false;
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = this.RTK_FW_UPDATE_EXE;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.WorkingDirectory = ".";
                    process.StartInfo.Arguments = "-USB -f:\"" + copyName + "\"";
                    process.Start();
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        Console.WriteLine(line);
                        this.setStepInfo("RTK Dongle Updating : " + line);
                        if (line.Trim().Equals("USB FW Download Success"))
                        {
                            success = true;
                            this.USB_new_version = "Update Successfully";
                            Thread.Sleep(1000);
                        }
                    }
                }
                if (!success)
                    throw new Exception("Update RTK USB FW Fail");
                this.USB_new_version = RcvLib.GetDevFirmwareInfo();
                this.setStepInfo("USB_new_version=" + this.USB_new_version);
            }
            finally
            {
                File.Delete(copyName);
            }
        }

        /// <summary>
        /// Called at the start of each run, so results from an earlier run never mix with the new
        /// ones.
        /// </summary>
        private void clearUpdateInfo()
        {
            this.Headset_old_version = "";
            this.Headset_new_version = "";
            this.Dongle_old_version = "";
            this.Dongle_new_version = "";
            this.USB_old_version = "";
            this.USB_new_version = "";
            this.IsUpdateFailHeadset = false;
            this.IsUpdateFailDongle = false;
            this.IsUpdateFailUSB = false;
        }

        /// <summary>
        /// Validates the buffer like setAWHeadsetImage1 and starts a run at once. The dongle slot
        /// and receiver files registered earlier stay in place and are updated in the same run.
        /// </summary>
        public void update_headset(byte[] buf)
        {
            TwsTester.ota_rd.ReadImageFile readImageFile = new TwsTester.ota_rd.ReadImageFile(buf, true);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Image");
            if (readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "No MCU Code");
            string imageVersion = readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!VersionCheckUtil.is279Cimage_headset(imageVersion))
                throw new AW_Exception(AW_ErrorCode.not_headset_image, "Not AW Headset Image : " + imageVersion);
            this._rif_file1 = readImageFile;
            this.update_imp();
        }

        /// <summary>
        /// Same as update_headset for the dongle slot, with failures reported as not_dongle_image.
        /// </summary>
        public void update_dongle(byte[] buf)
        {
            TwsTester.ota_rd.ReadImageFile readImageFile = new TwsTester.ota_rd.ReadImageFile(buf, true);
            if (!readImageFile.isFullImage())
                throw new AW_Exception(AW_ErrorCode.not_dongle_image, "Not AW Image");
            if (readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
                throw new AW_Exception(AW_ErrorCode.not_dongle_image, "No MCU Code");
            string imageVersion = readImageFile.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!VersionCheckUtil.is279Cimage_dongle(imageVersion))
                throw new AW_Exception(AW_ErrorCode.not_dongle_image, "Not AW Headset Image : " + imageVersion);
            this._rif_file2 = readImageFile;
            this.update_imp();
        }

        /// <summary>
        /// Synchronized locks on this instance, so update calls through the same object run one
        /// after another.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void update() => this.update_imp();

        /// <summary>
        /// The order matters: results are cleared, the images are checked before any device is
        /// touched, headset and dongle are written over HID, progress is reset, then the receiver
        /// is updated. AW_Exceptions pass through; other exceptions are logged and rethrown as
        /// unknown with their message. Both paths clear the step text.
        /// </summary>
        private void update_imp()
        {
            try
            {
                this.clearUpdateInfo();
                this.setStepInfo(nameof(checkImage));
                this.checkImage();
                this.update_aw();
                this._total_image_length = 0;
                // update_aw resets _vendorType when it closes the link, and leaves it none if it
                // returned early, so the receiver is looked up again when a receiver file is set.
                if (this._filename_rtk_fw != null || this._filename_holtek_fw != null)
                    this.checkHIDType();
                this.update_usb();
            }
            catch (AW_Exception ex)
            {
                this._updateStepInfo = "";
                throw ex;
            }
            catch (Exception ex)
            {
                this._updateStepInfo = "";
                this._log.writeError(ex);
                throw new AW_Exception(AW_ErrorCode.unknown, ex.Message);
            }
        }

        /// <summary>
        /// Chooses the receiver path by detected type: RTK uses RcvLib, AWTXh uses the downloader,
        /// and other types, AWTXhm included, are skipped. Each path returns early when its own file
        /// is unset, so a file of the other family writes nothing.
        /// </summary>
        private void update_usb()
        {
            if (this._vendorType == HID.VendorType.RTK)
            {
                try
                {
                    this.update_rtk_dll();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    this._log.writeError(ex);
                    this.IsUpdateFailUSB = true;
                    this.USB_new_version = "Update Fail";
                    throw new AW_Exception(AW_ErrorCode.update_usb_fail, "Update USB Fail");
                }
                catch (Exception ex)
                {
                    this.IsUpdateFailUSB = true;
                    this.USB_new_version = "Update Fail : " + ex.Message;
                    throw new AW_Exception(AW_ErrorCode.update_usb_fail, ex.Message);
                }
            }
            else
            {
                if (this._vendorType != HID.VendorType.AWTXh)
                    return;
                try
                {
                    if (!File.Exists(this.YUI_HID_DOWNLOADER))
                        throw new Exception(this.YUI_HID_DOWNLOADER + " not found");
                    // Reads the device and file versions first, then waits three seconds before
                    // the write run.
                    this.get_holtek_version();
                    Thread.Sleep(3000);
                    this.update_holtek_exe();
                }
                catch (Exception ex)
                {
                    this.IsUpdateFailUSB = true;
                    this.USB_new_version = "Update Fail : " + ex.Message;
                    throw new AW_Exception(AW_ErrorCode.update_usb_fail, ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the downloader in /c mode against the device in _hid_info. VID and PID are passed
        /// as four hex digits, so a PID of 2783 becomes 0ADF. Returns without action when the file
        /// is unset or gone.
        /// </summary>
        private void get_holtek_version()
        {
            if (this._filename_holtek_fw == null || !File.Exists(this._filename_holtek_fw))
                return;
            FileInfo fileInfo = new FileInfo(this._filename_holtek_fw);
            string vid = this._hid_info.VID.ToString("X").PadLeft(4, '0');
            string pid = this._hid_info.PID.ToString("X").PadLeft(4, '0');
            string deviceFwVersion = "";
            string deviceCustVersion = "";
            string fileFwVersion = "";
            string fileCustVersion = "";
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = this.YUI_HID_DOWNLOADER;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WorkingDirectory = fileInfo.DirectoryName;
                process.StartInfo.Arguments = "/script \"" + fileInfo.Name + "\" /c /vd " + vid + " /pd " + pid;
                process.Start();
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    Console.WriteLine(line);
                    // Each recognised line gives the text after its last space; device lines fill
                    // the device versions and file lines fill the file versions. Every non-empty
                    // line is also sent as a step message.
                    if (line.Trim().StartsWith("AP Device Cust") && line.LastIndexOf(" ") != -1)
                        deviceCustVersion = line.Substring(line.LastIndexOf(" ") + 1).Trim();
                    else if (line.Trim().StartsWith("AP Device Firmware") && line.LastIndexOf(" ") != -1)
                        deviceFwVersion = line.Substring(line.LastIndexOf(" ") + 1).Trim();
                    else if (line.Trim().StartsWith("AP Firmware Version") && line.LastIndexOf(" ") != -1)
                        fileFwVersion = line.Substring(line.LastIndexOf(" ") + 1).Trim();
                    else if (line.Trim().StartsWith("AP Firmware Cust") && line.LastIndexOf(" ") != -1)
                        fileCustVersion = line.Substring(line.LastIndexOf(" ") + 1).Trim();
                    if (line.Trim().Length > 0)
                        this.setStepInfo(line.Trim());
                }
            }
            Console.WriteLine("device_fw_version=" + deviceFwVersion);
            Console.WriteLine("device_cust_version=" + deviceCustVersion);
            Console.WriteLine("file_fw_version=" + fileFwVersion);
            Console.WriteLine("file_cust_version=" + fileCustVersion);
            // The customer versions become the old and new USB results before the write; a failed
            // write later replaces USB_new_version with a fail text in update_usb.
            this.USB_old_version = deviceCustVersion;
            this.USB_new_version = fileCustVersion;
        }

        /// <summary>
        /// Runs the downloader in /f mode against the same device. Success requires an output line
        /// containing Write Image Success, otherwise it throws. Returns without action when the
        /// file is unset or gone.
        /// </summary>
        private void update_holtek_exe()
        {
            if (this._filename_holtek_fw == null || !File.Exists(this._filename_holtek_fw))
                return;
            FileInfo fileInfo = new FileInfo(this._filename_holtek_fw);
            string vid = this._hid_info.VID.ToString("X").PadLeft(4, '0');
            string pid = this._hid_info.PID.ToString("X").PadLeft(4, '0');
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = this.YUI_HID_DOWNLOADER;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WorkingDirectory = fileInfo.DirectoryName;
                process.StartInfo.Arguments = "/script \"" + fileInfo.Name + "\" /f /vd " + vid + " /pd " + pid;
                process.Start();
                bool success = false;
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    if (line.Trim().Length > 0)
                    {
                        Console.WriteLine(line);
                        this.setStepInfo(line.Trim());
                        if (line.IndexOf("Write Image Success") != -1)
                            success = true;
                    }
                }
                if (!success)
                    throw new Exception("Update USB fail");
            }
        }

        /// <summary>
        /// Clears the type, then takes the first enumerated device classified as RTK, AWTXh or
        /// AWTXhm, records it in _hid_info and announces its short ID. Other devices are skipped;
        /// finding none throws device_not_found and leaves the type as none.
        /// </summary>
        private void checkHIDType()
        {
            this._vendorType = HID.VendorType.none;
            foreach (HID_LIST.HID_Info hidInfo in HID_LIST.GetHidDeviceAllListInfo(AW_FWUpdate.VIDs, AW_FWUpdate.PIDs))
            {
                HID.VendorType vendorType = HID_LIST.getVendorType(hidInfo);
                if (vendorType == HID.VendorType.RTK)
                {
                    this._vendorType = HID.VendorType.RTK;
                    this._hid_info = hidInfo;
                    this.setStepInfo("RTK device " + HID_WIN.getShortID(hidInfo.Path));
                    break;
                }
                if (vendorType == HID.VendorType.AWTXh)
                {
                    this._vendorType = HID.VendorType.AWTXh;
                    this._hid_info = hidInfo;
                    this.setStepInfo("Holtek device " + HID_WIN.getShortID(hidInfo.Path));
                    break;
                }
                if (vendorType == HID.VendorType.AWTXhm)
                {
                    this._vendorType = HID.VendorType.AWTXhm;
                    this._hid_info = hidInfo;
                    this.setStepInfo("Holtek device " + HID_WIN.getShortID(hidInfo.Path));
                    break;
                }
            }
            if (this._vendorType == HID.VendorType.none)
                throw new AW_Exception(AW_ErrorCode.device_not_found, "no device found");
        }

        public string getUpdateStepInfo() => this._updateStepInfo;

        /// <summary>
        /// Rounded percentage of the current image already sent: 512 of 2048 bytes gives 25.
        /// Math.Round rounds halves to even, so 12.5 gives 12.
        /// </summary>
        public int getProgress()
        {
            if (this._total_image_length == 0)
                return 0;
            return (int)Math.Round(this._dev.LoadedCount * 100.0 / this._total_image_length);
        }

        /// <summary>
        /// Returns an empty string instead of throwing, after logging the error;
        /// getHeadsetMCUCodeVersion below does the same.
        /// </summary>
        public string getHeadsetFWVersion()
        {
            try
            {
                return this._dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
                return "";
            }
        }

        public string getHeadsetMCUCodeVersion()
        {
            try
            {
                return this._dev.readImageVersion(ImageSignature.MCU_Code);
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
                return "";
            }
        }

        /// <summary>
        /// The static overloads lock on the type. They parse a file or buffer and return the lowest
        /// customer version among the listed sub-images, as text or as a number.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string AW_GET_IMAGE_FILE_VERSION_SMALLEST(string filename) => Utils.uintToVersionText(AW_FWUpdate.AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(filename));

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static uint AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(string filename) => AW_FWUpdate.AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(new TwsTester.ota_rd.ReadImageFile(File.ReadAllBytes(filename), true));

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static uint AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(byte[] buf) => AW_FWUpdate.AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(new TwsTester.ota_rd.ReadImageFile(buf, true));

        /// <summary>
        /// Starts from uint.MaxValue and keeps the lowest customer_version among the listed
        /// sub-images that are present, so an image with none of them yields uint.MaxValue. For
        /// example, customer versions 0x01020000 and 0x01010000 give 0x01010000.
        /// </summary>
        internal static uint AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(TwsTester.ota_rd.ReadImageFile rif)
        {
            uint smallest = uint.MaxValue;
            foreach (string name in AW_FWUpdate.IMAGE_NAME_VERSION)
            {
                FileSystemTable.ImageName imageName = (FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name);
                TwsTester.ota_rd.ReadImageFile.ImageInfo imageInfo = rif.getImageInfo(imageName);
                if (imageInfo != null && imageInfo.customer_version < smallest)
                    smallest = imageInfo.customer_version;
            }
            return smallest;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string AW_GET_CUST_VERSION_SMALLEST(bool is_headset) => Utils.uintToVersionText(this.AW_GET_CUST_VERSION_SMALLEST_UINT(is_headset));

        /// <summary>
        /// Reads each listed sub-image's customer version from the side chosen by is_headset and
        /// returns the smallest; a missing version reads as uint.MaxValue, so it never wins. Throws
        /// lost_connection when not connected and wraps other errors as unknown.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public uint AW_GET_CUST_VERSION_SMALLEST_UINT(bool is_headset)
        {
            try
            {
                if (!this.IsConnected)
                    throw new AW_Exception(AW_ErrorCode.lost_connection, "lost_connection");
                uint smallest = uint.MaxValue;
                foreach (string name in AW_FWUpdate.IMAGE_NAME_VERSION)
                {
                    uint custVersionUint = this.AW_GET_CUST_VERSION_UINT(is_headset, name);
                    LogBinMsg.getLog().log(name + "=0x" + custVersionUint.ToString("X"));
                    if (custVersionUint < smallest)
                        smallest = custVersionUint;
                }
                return smallest;
            }
            catch (AW_Exception ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                this._log.writeError(ex);
                throw new AW_Exception(AW_ErrorCode.unknown, ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private uint AW_GET_CUST_VERSION_UINT(bool is_headset, string name)
        {
            // Headset reads use remote mode and dongle reads use local mode, so is_headset is
            // passed as the remote flag.
            this.setRemoteMode(is_headset);
            byte[] imageSignature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            byte[] signatureVersionBytes = this._dev.readCustomer_Defined_Version_bytes(imageSignature);
            // An empty reply means no version. Otherwise the bytes are reversed before
            // BitConverter, so on a little-endian machine the reply 01 02 03 04 becomes
            // 0x01020304. A reply shorter than four bytes makes BitConverter throw.
            if (signatureVersionBytes.Length == 0)
                return uint.MaxValue;
            Array.Reverse(signatureVersionBytes);
            return BitConverter.ToUInt32(signatureVersionBytes, 0);
        }

        /// <summary>
        /// Does nothing when already in the requested mode. Otherwise it switches, probes with
        /// READ_MAX_LEN and checks the mode again, throwing when either the probe or the change
        /// fails; unlike update_aw, it does not sleep after switching.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void setRemoteMode(bool is_remote)
        {
            if (this.isRemote() == is_remote)
                return;
            this._dev.send_REMOTE_SET_MODE(is_remote, 1200);
            if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240U, 2680).IS_OK)
                throw new Exception("No Response");
            if (this.isRemote() != is_remote)
                throw new Exception("Change to " + (is_remote ? "Remote" : "Local") + " fail");
        }
    }
}
