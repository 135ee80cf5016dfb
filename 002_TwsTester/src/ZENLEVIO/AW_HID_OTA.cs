/*
 * Drives a HID-attached device for firmware updates and factory tests: image files are loaded and
 * checked into slots, then written over the device link to the headset side in remote mode and to
 * the dongle side in local mode. Nearly every device operation first calls setRemoteMode, where
 * is_headset true selects remote mode and false selects local mode. Most public members are
 * Synchronized, so they run one at a time on the instance lock. getProgress and getUpdateStepInfo
 * are not Synchronized, so they can be polled while an update holds that lock. An update runs in
 * order: images are loaded, then update calls clearUpdateInfo, checkImage and update_aw. open must
 * succeed first and hooks the device events that become scan results and connection-status events.
 */
#pragma warning disable CS0168 // Variable is declared but never used

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TwsTester;
using TwsTester.hid;
using TwsTester.enum_struct;
using TwsTester.ota_rd;
using System.Runtime.CompilerServices;
using System.Threading;
using GRS_STATUS = VELROVIO.AW_SPP.GRS_STATUS;

namespace ZENLEVIO
{
    public class AW_HID_OTA
    {

        /// <summary>
        /// Raised by setStepInfo with each step text, on whatever thread is running the update.
        /// </summary>
        public event HIDUpdateMessageEventHandler onHIDUpdateMessageEvent;
        public delegate void HIDUpdateMessageEventHandler(string msg);

        /// <summary>
        /// Fed from the device object's scan results through _dev_onHIDScanResult; that relay is
        /// attached in open.
        /// </summary>
        public event HIDScanResultHandler onHIDScanResult;
        public delegate void HIDScanResultHandler(object sender, T_GAP_INQUIRY_RESULT_INFO rm);
        
        /// <summary>
        /// Raised from _dev_AllDataEvent when a remote status event arrives, and only checked while
        /// at least one handler is attached.
        /// </summary>
        public event HIDConnectionStatusHandler onConnectionStatusChanged;
        public delegate void HIDConnectionStatusHandler(AW_HID_OTA sender,HID_Connection_Status status);

        /// <summary>
        /// isConnected treats only Connected as true; any other status the device layer returns
        /// counts as not connected.
        /// </summary>
        public enum HID_Connection_Status : int
        {
            Connected = 0,
            Disconnect = 1,
        }

        /// <summary>
        /// isRemote tests only for Remote, so Local and ISP both count as not remote;
        /// setRemoteMode(false) therefore finds an ISP reply already matching and does nothing.
        /// </summary>
        public enum HID_Mode : int
        {
            Remote = 0,
            Local = 1,
            ISP = 2,
        }


        /// <summary>
        /// Both smallest-version methods turn these names into FileSystemTable.ImageName with
        /// Enum.Parse, so each must exist in that enum or Enum.Parse throws ArgumentException. The
        /// order does not affect the minimum.
        /// </summary>
        private static readonly string[] IMAGE_NAME_VERSION = new string[] { "MCU_CODE", "DSP_CODE","DHA_CODE" ,"CUST_DEFAULT","DSP_PARAM","AUDIO_DATA"};
        
        
        /// <summary>
        /// Slots filled by the setAW...Image methods; headset1 and headset2 may each hold either
        /// side, and checkImage sorts them.
        /// </summary>
        private ReadImageFile _rif_headset1 = null;
        private ReadImageFile _rif_headset2 = null;
        private ReadImageFile _rif_dongle = null;

        /// <summary>
        /// Derived by checkImage from the two headset slots; update_aw reads only these for headset
        /// writes, so they stay stale until checkImage runs again.
        /// </summary>
        private ReadImageFile _rif_headset_left = null;
        private ReadImageFile _rif_headset_right = null;
        /// <summary>
        /// Used only by update_audio_data; update and hasAWImage ignore it.
        /// </summary>
        private ReadImageFile _rif_audio_data = null;


        /// <summary>
        /// Reset by clearUpdateInfo at the start of update and set in the catch blocks when a
        /// side's write fails.
        /// </summary>
        public bool IsUpdateFailHeadset = false;
        public bool IsUpdateFailDongle = false;
        public bool IsUpdateFailUSB = false;
        /// <summary>
        /// Set once any write finishes; update throws "NO Update" when it is still false after
        /// update_aw.
        /// </summary>
        private Boolean _has_update = false;


        /// <summary>
        /// Filled after a successful write; on a failure the new-version field holds the error text
        /// instead. With two headset images, the second write's values replace the first's.
        /// </summary>
        public string Headset_old_version = "";
        public string Headset_new_version = "";
        public string Dongle_old_version = "";
        public string Dongle_new_version = "";
        public string USB_old_version = "";
        public string USB_new_version = "";

        /// <summary>
        /// Denominator for getProgress: zeroed at the start of a run and set to the full length of
        /// each image just before that image is written.
        /// </summary>
        private int _total_image_length = 0;
        private string _updateStepInfo = "";

        private LogBinMsg _log = LogBinMsg.getLog();

        protected HID _hid = new HID();

        protected DeviceObj _dev = new DeviceObj();

        /// <summary>
        /// Payload bytes per frame, which is the output report length less 12, so a 64-byte report
        /// leaves 52. These three properties read _dev.HIDObj and so need an opened device.
        /// </summary>
        public int DataFrameSize { get { return _dev.HIDObj.OutputReportLength - 12; } }
        public int OutputReportLength { get { return _dev.HIDObj.OutputReportLength; } }
        public int InputReportLength { get { return _dev.HIDObj.InputReportLength; } }

        /// <summary>
        /// Loop flag for continueScan; stopContinueScan clears it so the thread leaves the loop at
        /// its next check.
        /// </summary>
        private bool _isScanning = false;
        private Thread _threadScan = null;
        public AW_HID_OTA()
        {


        }



        ~AW_HID_OTA()
        {
           
        }

       

        /// <summary>
        /// Drops every loaded image, including the derived sides and the audio data, but leaves the
        /// version strings and failure flags as they are.
        /// </summary>
        public void clearImageInfo()
        {
            this._rif_headset1 = null;
            this._rif_headset2 = null;
            this._rif_dongle = null;
            this._rif_headset_left = null;
            this._rif_headset_right = null;
            this._rif_audio_data = null;
        }

        /// <summary>
        /// is_connect_profile selects the extended create-connect command with the automatic side
        /// byte; otherwise the plain remote create-connect is sent. mode and bd_addr are passed
        /// through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void connect(byte mode, byte[] bd_addr, bool is_connect_profile = false)
        {
            if (is_connect_profile)
            {
                byte dg_rdtws_tobe_or_rside = 0xFF;//auto
                this._dev.send_TX_DG_CREATE_CONNECT_EX(mode, dg_rdtws_tobe_or_rside, bd_addr);
            }
            else
            {
                this._dev.send_REMOTE_CREATE_CONNET(mode, bd_addr);
            }
        }

        /// <summary>
        /// Mirrors connect: the profile path sends the extended disconnect with the automatic side
        /// byte, and the other path sends the remote disconnect.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void disconnect(bool is_connect_profile = false)
        {
            if (is_connect_profile)
            {
                byte dg_rdtws_tobe_or_rside = 0xFF;//auto
                this._dev.send_TX_DG_DISCONNECT_EX(dg_rdtws_tobe_or_rside);
            }
            else
            {
                this._dev.send_LQ_DFU_REMOTE_DISCONNECT();
            }
        }

        /// <summary>
        /// Time of the last inquiry enable, set by setScan or by the periodic restart in
        /// continueScan.
        /// </summary>
        private DateTime _dtLastEnableScan = DateTime.Now;

        /// <summary>
        /// Sends the inquiry command first and then always stops any refresh thread, so a repeated
        /// call with true replaces the old thread instead of adding a second one. With true a new
        /// refresh thread starts; with false only the stop happens.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setScan(bool is_enable)
        {

            this._dev.send_LQ_DFU_BT_INQUIRY_SCAN(is_enable);

            if (is_enable)
            {
                this._dtLastEnableScan = DateTime.Now;
            }
            stopContinueScan();
            if (is_enable)
            {
                this._isScanning = true;
                this._threadScan = new Thread(() =>
                {

                    this.continueScan();
                });
                this._threadScan.Start();
            }
        }

        /// <summary>
        /// The flag is cleared before the interrupt, so the thread exits whether it is asleep or
        /// between checks. If it is asleep, Interrupt raises ThreadInterruptedException inside it,
        /// which continueScan's catch logs. Errors here are logged and not rethrown.
        /// </summary>
        private void stopContinueScan()
        {

            try
            {
                if (this._threadScan != null)
                {

                    this._isScanning = false;
                    this._threadScan.Interrupt();
                    this._threadScan = null;
                }
            }
            catch (Exception e)
            {
                VELROVIO.AW_LOG.exception(e);
                
            }

        }

        /// <summary>
        /// Runs on the thread started by setScan and wakes once a second. When 29 seconds or more
        /// have passed since the last enable, it turns inquiry off and on again and resets the
        /// timestamp, so an enable at 0 s gives restarts at about 29 s, 58 s and so on. Any
        /// exception, including the interrupt, is logged and ends the loop.
        /// </summary>
        private void continueScan()
        {
            try
            {
                while (this._isScanning)
                {

                    Thread.Sleep(1000);

                    if (DateTime.Now.Subtract(this._dtLastEnableScan).TotalSeconds >= 29)
                    {
                        this._dev.send_LQ_DFU_BT_INQUIRY_SCAN(false);
                        this._dev.send_LQ_DFU_BT_INQUIRY_SCAN(true);
                        this._dtLastEnableScan = DateTime.Now;
                    }


                    
                }
            }
            catch (Exception ee)
            {
                VELROVIO.AW_LOG.exception(ee);
                
            }

        }



       
        /// <summary>
        /// Writes only the AUDIO_DATA entry to the headset in remote mode. Both checks throw the
        /// same message when no audio image is loaded or it lacks that entry. Unlike update, it
        /// does not clear the result fields or switch DFU mode. Abort exceptions propagate
        /// unchanged; any other failure is logged and rethrown with an "Update Fail : " prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void update_audio_data()
        {
            if (this._rif_audio_data == null)
            {
                throw new Exception("No Audio Data Image");
            }
            if (this._rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA) == null)
            {
                throw new Exception("No Audio Data Image");
            }

            List<ReadImageFile.ImageInfo> list = new List<ReadImageFile.ImageInfo>();
            list.Add(this._rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA));

            this._total_image_length = 0;
            try
            {
                // Checked inside the try, so this failure is logged and wrapped too, but it does
                // not set the headset failure flag.
                if (!this._hid.IsConnected)
                {
                    throw new Exception("No HID Connection");
                }
                this.setRemoteMode(true);
                
                try
                {
                    // Set before resetCount so getProgress has a denominator as soon as counting
                    // starts again; a failure in this block also records the headset failure text.
                    this._total_image_length = this._rif_audio_data.getFullImageLength(false);
                    this._dev.resetCount();
                    this.setStepInfo("AW Headset (Audio Data) Updating...");
                    this._dev.writeFlashOTA2(list);

                    _has_update = true;
                }
                catch (Exception awh3)
                {
                    this.IsUpdateFailHeadset = true;
                    this.Headset_new_version = "Update Fail : " + awh3.Message;
                    throw awh3;
                }

            }
            catch (VELROVIO.AW_Abort_Exception e)
            {
                throw e; //強制中斷
            }
            catch (Exception e)
            {
                _log.writeError(e);
                throw new Exception("Update Fail : " + e.Message);
            }

        }

        /// <summary>
        /// Runs the full update sequence: clear the results, sort the headset images, then write.
        /// names is passed through to getImageListByteName for each file. Throws "NO Update" when
        /// nothing was written, for example with no images loaded or when the GRS status was
        /// neither side.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void update(params VELROVIO.AW_ImageName[] names)
        {
            clearUpdateInfo();
            this.setStepInfo("CheckImage");
            this.checkImage();
            update_aw(names);
            if (!_has_update)
            {
                throw new Exception("NO Update");
            }
        }




        /// <summary>
        /// Not Synchronized, so another thread can read it during an update.
        /// </summary>
        public string getUpdateStepInfo()
        {
            return _updateStepInfo;
        }

        /// <summary>
        /// Percentage of the current image written, LoadedCount × 100 / total, rounded with
        /// Math.Round. For example 1536 against 4096 gives 37.5, which rounds to the even value 38.
        /// It returns 0 before any length is known, and it starts again for each image, so a
        /// two-headset run reaches 100 twice.
        /// </summary>
        public int getProgress()
        {
            if (this._total_image_length == 0)
            {
                return 0;
            }
            return (int)Math.Round((((double)_dev.LoadedCount) * 100) / ((double)this._total_image_length));
        }


       /// <summary>
       /// Switches the HID object's DFU mode directly, with no instance lock and no mode check.
       /// </summary>
       public void AW_HID_ENTER_DFU_MODE(bool is_enter)
        {
            _dev.HIDObj.ystech_DFU_mode(is_enter);
        }

        /// <summary>
        /// Returns quietly when no headset or dongle image is loaded. Otherwise it turns on DFU
        /// mode, writes the headset side in remote mode and then the dongle in local mode. The
        /// finally block always turns DFU mode off. Every exception is logged and rethrown with an
        /// "Update Fail : " prefix, so a headset failure also skips the dongle write.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void update_aw(params VELROVIO.AW_ImageName[] names)
        {
            if(_rif_headset1 == null && _rif_headset2 == null && _rif_dongle == null)
                return;

            this._total_image_length = 0;
            try
            {
                if (!this._hid.IsConnected)
                {
                    throw new Exception("No HID Connection");
                }
                // Turned on before any side is written; the outer finally turns it off again.
                this._dev.HIDObj.ystech_DFU_mode(true);
                // update headset
                if(_rif_headset_left != null || _rif_headset_right != null)
                {
                    if (!this.isConnected())
                    {
                        throw new Exception("Heaset Not Connected");
                    }
                    
                    // After asking for remote mode it waits one second and then requires an OK
                    // reply to a probe command; the next check reads the mode back.
                    if (!this.isRemote())
                    {
                        //改成remote mode
                        this.setStepInfo("Change To Remote");
                        this._dev.send_REMOTE_SET_MODE(true);
                        System.Threading.Thread.Sleep(1000);

                        if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240).IS_OK)
                        {
                            throw new Exception("No Response");
                        }
                    }

                    if (!this.isRemote())
                    {
                        throw new Exception("Can not change to remote mode");
                    }

                    
                    

                    try
                    {
                        // Read before writing: on a stereo DUT the first image's device side text
                        // must be "Stereo" or the update throws.
                        bool isStereo = _dev.get_IS_Stereo();
                        // The GRS status decides which image is written first and whether the
                        // second side can be reached.
                        GRS_STATUS grs = _dev.send_OTA_CMD_GRS_STATUS();

                        ReadImageFile ri_for_left = null;
                        ReadImageFile ri_for_right = null;

                        // ri_for_left holds the image that matches the side reported now and is
                        // written first, and ri_for_right holds the other side, so GRS_R puts the
                        // right image first. Any other status leaves both null, and no headset
                        // image is written.
                        if (grs == GRS_STATUS.GRS_L || grs == GRS_STATUS.Standalone_L)
                        {
                            ri_for_left = this._rif_headset_left;//先更新左耳
                            ri_for_right = this._rif_headset_right;
                        }
                        else if (grs == GRS_STATUS.GRS_R || grs == GRS_STATUS.Standalone_R)
                        {
                            ri_for_left = this._rif_headset_right;//先更新右耳
                            ri_for_right = this._rif_headset_left;
                        }
                        Console.WriteLine("GRS_STATUS=" + grs.ToString());

                        if (ri_for_left != null)
                        {
                            if (isStereo && !ri_for_left.getDeviceLR().Equals("Stereo"))
                            {
                                throw new Exception("DUT is Stereo but image not Stereo");
                            }
                            
                            // VersionCheckUtil checks the device's chip ID against the image's MCU
                            // version before any flash write; if it throws, nothing is written for
                            // this side.
                            TwsTester.enum_struct.VersionCheckUtil.checkChipImageVersion(_dev.readChipID(), ri_for_left.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version);
                            this._total_image_length = ri_for_left.getFullImageLength(false);
                            this._dev.resetCount();
                            this.setStepInfo("AW Heaset (" + ri_for_left.getDeviceLR() + ") Updating...");
                            // The new version comes from the image file and the old one from the
                            // device before the write, so the pair records the before and after
                            // state.
                            String new_version = Utils.uintToVersionText(ri_for_left.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                            String old_version = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                            // The version fields are set only after writeFlashOTA2 returns, so a
                            // failed write leaves them to the catch block.
                            this._dev.writeFlashOTA2(ri_for_left.getImageListByteName(names ));
                            Headset_new_version = new_version;
                            Headset_old_version = old_version;
                            
                            _has_update = true;
                        }
                        if (ri_for_right != null)
                        {
                            
                                

                               
                                // The second side is written only from GRS_L or GRS_R; from a
                                // Standalone status the other image is skipped without error. OTA
                                // mode must be entered and a handover must succeed (5000 passed as
                                // its argument) before the status is read again.
                                if (grs == GRS_STATUS.GRS_L || grs == GRS_STATUS.GRS_R)
                                {
                                    if (!this._dev.send_OTA_MODE(true))
                                    {
                                        throw new Exception("Enter OTA Mode Fail");
                                    }
                                    if (!this._dev.send_OTA_CMD_HANDOVER(5000))
                                    {
                                        throw new Exception("Handover Fail");
                                    }

                                    // Read again after the handover: Unknow means no reply and an
                                    // unchanged status means no switch took place, and both throw.
                                    GRS_STATUS grs_after = _dev.send_OTA_CMD_GRS_STATUS();
                                    this.setStepInfo("Handover Successfully : " + grs.ToString() + " => " + grs_after.ToString());

                                    if (grs_after == GRS_STATUS.Unknow)
                                    {
                                        throw new Exception("No Response after handover");
                                    }
                                    if (grs == grs_after)
                                    {
                                        throw new Exception("Handover OK, But GRSS_Status not change");
                                    }                                 

                                    // Repeats the chip check, length, count reset and version
                                    // capture of the first side, now for the other image on the
                                    // side reached after the handover.
                                    TwsTester.enum_struct.VersionCheckUtil.checkChipImageVersion(_dev.readChipID(), ri_for_right.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version);
                                    this._total_image_length = ri_for_right.getFullImageLength(false);
                                    this._dev.resetCount();
                                    this.setStepInfo("AW Heaset (" + ri_for_right.getDeviceLR() + ") Updating...");
                                string new_version = Utils.uintToVersionText(ri_for_right.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                                    String old_version = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);


                                // The version fields from the first side's write are overwritten
                                // here.
                                this._dev.writeFlashOTA2(ri_for_right.getImageListByteName(names));

                                this.Headset_new_version = new_version;
                                    Headset_old_version = old_version;
                                   
                                _has_update = true;
                                }
                            
                        }
                    }
                    catch (Exception awh)
                    {
                        // Marks the headset as failed and stores the error text in place of the
                        // new version before rethrowing; the outer catch wraps the error and the
                        // dongle step is skipped.
                        this.IsUpdateFailHeadset = true;
                        this.Headset_new_version = "Update Fail : " + awh.Message;
                        throw awh;
                    }

                }

                // update dongle
                if (_rif_dongle != null)
                {
                    // The dongle is written in local mode: remote mode is turned off, followed by
                    // a one-second wait, and the mode is read back, and a device that is still
                    // remote throws. Unlike the headset path, no probe command is sent.
                    if (this.isRemote())
                    {
                        //改成local mode
                        this.setStepInfo("Change To Local");
                        this._dev.send_REMOTE_SET_MODE(false);
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (this.isRemote())
                    {
                        throw new Exception("Can not change to local mode");
                    }

                    try
                    {
                        // Same check-and-write sequence as the headset path, against the dongle
                        // image and with the same names.
                        TwsTester.enum_struct.VersionCheckUtil.checkChipImageVersion(_dev.readChipID(), this._rif_dongle.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version);
                        this._total_image_length = this._rif_dongle.getFullImageLength(false);
                        this._dev.resetCount();
                        this.setStepInfo("AW Dongle Updating...");
                        String new_version = Utils.uintToVersionText(this._rif_dongle.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                        String old_version = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                        this._dev.writeFlashOTA2(this._rif_dongle.getImageListByteName(names));

                        Dongle_new_version = new_version;
                        Dongle_old_version = old_version;

                        _has_update = true;
                    }
                    catch (Exception awd)
                    {
                        // The failure text goes into the dongle fields; the headset fields keep
                        // their results.
                        this.IsUpdateFailDongle = true;
                        this.Dongle_new_version = "Update Fail : " + awd.Message;
                        throw awd;
                    }

                }

            }
            catch (Exception e)
            {
                // Each error, including the headset and dongle errors already recorded, is logged
                // here and rethrown once with the prefix.
                _log.writeError(e);
                throw new Exception("Update Fail : " + e.Message);
            }
            finally
            {
                // Errors while leaving DFU mode are only logged, so they never replace the
                // exception thrown from the try.
                try
                {
                    _dev.HIDObj.ystech_DFU_mode(false);
                }
                catch (Exception ee)
                {
                    _log.writeError(ee);
                }
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool isRemote()
        {
            return this._dev.send_REMOTE_GET_MODE() == HID_Mode.Remote;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool isConnected()
        {
            return this._dev.send_REMOTE_GET_CONNECT_STATUS() == HID_Connection_Status.Connected;
        }

        /// <summary>
        /// Does nothing when the device already reports the wanted mode, so repeated calls cost one
        /// mode query each. Otherwise it sets the mode, requires an OK reply to the probe command
        /// and reads the mode back, throwing "No Response" or "Change to ... fail". Unlike
        /// update_aw, it does not wait one second.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void setRemoteMode(bool is_remote)
        {
            if (this.isRemote() == is_remote)
            {
                return;
            }
            this._dev.send_REMOTE_SET_MODE(is_remote);
            if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240).IS_OK)
            {
                throw new Exception("No Response");
            }

            if (this.isRemote() != is_remote)
            {
                throw new Exception("Change to " + (is_remote ? "Remote" : "Local") + " fail");
            }
        }

        /// <summary>
        /// True when any of the three image slots is filled; audio data does not count, matching
        /// update_aw's early return.
        /// </summary>
        public bool hasAWImage()
        {
            return this._rif_headset1 != null || this._rif_headset2 != null || this._rif_dongle != null;
        }

        /// <summary>
        /// Rebuilds the left and right slots from headset1 and headset2 by each image's isLeft. Two
        /// images for the same side throw after both sides are cleared, and a single image fills
        /// one side only. With headset1 right and headset2 left, the result is right = headset1 and
        /// left = headset2.
        /// </summary>
        public void checkImage()
        {
            this._rif_headset_left = null;
            this._rif_headset_right = null;
            if (this._rif_headset1 != null && this._rif_headset2 != null)
            {
                if (this._rif_headset1.isLeft() == this._rif_headset2.isLeft())
                {
                    throw new Exception("Headset1 image and Headset2 image should not be same side (" + (this._rif_headset1.isLeft() ? "Left" : "Right") + ")");
                }
            }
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
            }
        }

        /// <summary>
        /// Stores the text for getUpdateStepInfo, prints it and raises onHIDUpdateMessageEvent
        /// synchronously on the calling thread.
        /// </summary>
        private void setStepInfo(string info)
        {
            this._updateStepInfo = info;
            Console.WriteLine(_updateStepInfo);
            if(onHIDUpdateMessageEvent != null)
            {
                onHIDUpdateMessageEvent(info);
            }
        }

        /// <summary>
        /// Last call time for AW_GET_CUSTOMER_CHANNEL_DATA; it starts 100 seconds in the past, so
        /// the first call always sets remote mode.
        /// </summary>
        private DateTime _dtLast = DateTime.Now.AddSeconds(-100);
        /// <summary>
        /// Resets every version string, failure flag and _has_update; only update calls it, so
        /// update_audio_data leaves earlier results in place.
        /// </summary>
        private void clearUpdateInfo()
        {
            this.Headset_old_version = "";
            Headset_new_version = "";
            this.Dongle_old_version = "";
            Dongle_new_version = "";
            this.USB_old_version = "";
            USB_new_version = "";
            this.IsUpdateFailHeadset = false;
            this.IsUpdateFailDongle = false;
            this.IsUpdateFailUSB = false;
            this._has_update = false;
        }



        /// <summary>
        /// A null name or a missing file clears the audio slot and returns an empty string.
        /// Otherwise the bytes go to setAWHeadsetAudioData, which either throws or fills the slot,
        /// and the file name is then attached.
        /// </summary>
        public string setAWHeadsetAudioDataFile(string filename)
        {
            if (filename == null || !System.IO.File.Exists(filename))
            {
                this._rif_audio_data = null;
                return "";
            }
            byte[] data = System.IO.File.ReadAllBytes(filename);
            String ret = this.setAWHeadsetAudioData(data);
            this._rif_audio_data.filename = filename;
            return ret;
        }

        /// <summary>
        /// Parses the buffer and keeps it only if it has an AUDIO_DATA entry; the returned label
        /// carries that entry's customer version as text. If parsing or the check throws, the slot
        /// keeps its earlier content.
        /// </summary>
        public string setAWHeadsetAudioData(byte[] buf)
        {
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




        public void clearAWHeadsetImage1()
        {
            _rif_headset1 = null;
        }

        public void clearAWHeadsetImage2()
        {
            _rif_headset2 = null;
        }

        public void clearAWDongleImage()
        {
            _rif_dongle = null;
        }


        /// <summary>
        /// A missing file clears the slot and returns ""; otherwise the byte overload checks and
        /// stores the image, and the file name is attached. If that check throws, the old image
        /// stays in the slot.
        /// </summary>
        public string setAWHeadsetImage1(string filename)
        {
            if (filename == null || !System.IO.File.Exists(filename))
            {
                this._rif_headset1 = null;
                return "";
            }
            byte[] data = System.IO.File.ReadAllBytes(filename);
            String ret = setAWHeadsetImage1(data);
            if (_rif_headset1 != null)
            {
                _rif_headset1.filename = filename;
            }
            return ret;
        }


        /// <summary>
        /// Accepts only a full image with an MCU_CODE entry whose image_version starts with "2.2",
        /// so "2.2.7" passes and "2.100.1" fails. The slot is assigned last, so any throw leaves it
        /// unchanged. The label names the side from isLeft and gives the MCU customer version.
        /// </summary>
        public string setAWHeadsetImage1(byte[] data)
        {
            ReadImageFile rif = new ReadImageFile(data, true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Image");
            }
            if (rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
            {
                throw new Exception("No MCU Code");
            }
            string ver = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!ver.StartsWith("2.2"))
            {
                throw new Exception("Not AW Headset Image : " + ver);
            }
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Headset Image File");
            }
            this._rif_headset1 = rif;
            return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }

        /// <summary>
        /// Same as setAWHeadsetImage1(string), but for the second slot.
        /// </summary>
        public string setAWHeadsetImage2(string filename)
        {
            if (filename == null || !System.IO.File.Exists(filename))
            {
                this._rif_headset2 = null;
                return "";
            }
            byte[] data = System.IO.File.ReadAllBytes(filename);
            String ret = setAWHeadsetImage2(data);
            if (_rif_headset2 != null)
            {
                _rif_headset2.filename = filename;
            }
            return ret;
        }


        /// <summary>
        /// Same checks as setAWHeadsetImage1(byte[]); which slot holds which side only matters once
        /// checkImage runs.
        /// </summary>
        public string setAWHeadsetImage2(byte[] data)
        {
            ReadImageFile rif = new ReadImageFile(data, true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Image");
            }
            if (rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
            {
                throw new Exception("No MCU Code");
            }
            string ver = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!ver.StartsWith("2.2"))
            {
                throw new Exception("Not AW Headset Image : " + ver);
            }
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Headset Image File");
            }
            this._rif_headset2 = rif;
            return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }

        /// <summary>
        /// Same file handling as the headset setters, for the dongle slot.
        /// </summary>
        public string setAWDongleImage(string filename)
        {
            if (filename == null || !System.IO.File.Exists(filename))
            {
                this._rif_dongle = null;
                return "";
            }
            byte[] data = System.IO.File.ReadAllBytes(filename);
            String ret = setAWDongleImage(data);
            if (_rif_dongle != null)
            {
                _rif_dongle.filename = filename;
            }
            return ret;
        }


        /// <summary>
        /// A dongle image needs an MCU version starting with "2.100" or "3.100", so a "2.2" headset
        /// image is rejected here, just as a dongle image fails the headset check.
        /// </summary>
        public string setAWDongleImage(byte[] data)
        {
            ReadImageFile rif = new ReadImageFile(data, true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Image");
            }
            if (rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE) == null)
            {
                throw new Exception("No MCU Code");
            }
            string ver = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!(ver.StartsWith("2.100") || ver.StartsWith("3.100")))
            {
                throw new Exception("Not AW Dongle Image : " + ver);
            }
            if (!rif.isFullImage())
            {
                throw new Exception("Not AW Dongle Image File");
            }
            this._rif_dongle = rif;
            return "Dongle (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }



        /// <summary>
        /// RF test commands run in local mode; setRemoteMode(false) does nothing if the device is
        /// already not remote.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_RF_TX_TEST_START(byte bt_channel, byte power_level, byte data_type)
        {
            this.setRemoteMode(false);
            this._dev.send_RF_TEST_CMD_RF_TX_TEST_START(bt_channel, power_level, data_type);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_RF_TX_TEST_END()
        {
            this.setRemoteMode(false);
            this._dev.send_RF_TEST_CMD_RF_TX_TEST_END();
        }

        /// <summary>
        /// Checks remote mode again only when more than 3 seconds have passed since the previous
        /// call, and the timestamp is updated on every call. Calls at 0 s, 2 s, 4 s and 8 s set the
        /// mode only at 0 s and 8 s, because each gap is measured from the call before it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] AW_GET_CUSTOMER_CHANNEL_DATA(byte[] data, int timeout = 3000)
        {
            if (DateTime.Now.Subtract(this._dtLast).TotalSeconds > 3)
            {
                this.setRemoteMode(true);
            }
            this._dtLast = DateTime.Now;
            return this._dev.send_Customer_Data_Channel(data, timeout);
        }


        /// <summary>
        /// The headset power-off needs remote mode and throws when send_MMI_command returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_POWER_OFF()
        {
            this.setRemoteMode(true);
            if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS))
            {
                throw new Exception("No response");
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_HEAR_THROUGH_ON()
        {
            this.setRemoteMode(true);
            if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_DSP_HEAR_THROUGH_ON))
            {
                throw new Exception("No response");
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_HEAR_THROUGH_OFF()
        {
            this.setRemoteMode(true);
            if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_DSP_HEAR_THROUGH_OFF))
            {
                throw new Exception("No response");
            }
        }


        /// <summary>
        /// Reads NVDS entry 236 through the tracer parser, takes its bd_addr and writes entry 236
        /// back with fixed fields around that address. Every failure, including a missing bd_addr,
        /// is rethrown as "Fail : " plus the message.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_RESET_SIDE_TONE()
        {
            this.setRemoteMode(true);
            try
            {
                TracerParser.getLinkKey(this._dev, "236");
                Dictionary<string, string> bond_info = TracerParser.getLinkKey(this._dev, "236");
                if (!bond_info.ContainsKey("bd_addr"))
                {
                    throw new Exception("NO NVDS 236");
                }
                byte[] bd_addr = Utils.toBdAddr(bond_info["bd_addr"]);

                // Builds the address as space-separated uppercase hex with a 0x prefix and no zero
                // padding, so bytes 0A 1B give "0xA 0x1B".
                StringBuilder cmd = new StringBuilder();

                foreach (byte b in bd_addr)
                {
                    if (cmd.Length > 0)
                    {
                        cmd.Append(" ");
                    }
                    cmd.Append("0x" + b.ToString("X"));
                }

                this._dev.write_tracer_res("tracer nvdsw 236 0x14 1 " + cmd.ToString() + " 0 0 0 0 0 0x10 0 0 0x0D 0 0 0 0");

            }
            catch (Exception ee)
            {
                throw new Exception("Fail : " + ee.Message);
            }

        }

        /// <summary>
        /// setRemoteMode runs before the try, so a mode failure always throws; after that, a
        /// command failure is swallowed for the headset and rethrown for the dongle.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_DELETE_PAIRED_INFO(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);

                try {
                    if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_DELETE_PAIRED_INFO))
                    {
                        throw new Exception("No response");
                    }
                }
                catch (Exception e)
                {
                    if (!is_headset)
                    {
                        throw e;
                    }
                }
        }

        /// <summary>
        /// Same error handling as AW_MMI_DELETE_PAIRED_INFO.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MMI_FACTORY_RESET(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            try
            {
                if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_FACTORY_RESET))
                {
                    throw new Exception("No response");
                }
            }
            catch (Exception e)
            {
                if (!is_headset)
                {
                    throw e;
                }
            }
        }


        /// <summary>
        /// Sets the static MMI_Commands.IS_279 flag, which stays set for later calls, and ignores
        /// the send result.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_POWER_OFF(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            MMI_Commands.IS_279 = true;
            this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS);//force POWER_OFF
        }

        /// <summary>
        /// is_headset selects remote (true) or local (false) mode before the command is sent; the
        /// GPIO, LED, MP data and I2C methods below follow the same pattern.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_GPIO_LEVLE(Boolean is_headset, byte gpio_pin, byte gpio_level)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_SET_IO_LEVEL(gpio_pin, gpio_level);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] AW_GET_GPIO_LEVLE(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return this._dev.send_OTA_CMD_GET_IO_LEVEL();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_LED_MODE(Boolean is_headset, Byte cmd_id)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_SET_LED(cmd_id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_ENTER_LED_GPIO_TEST_MODE(Boolean is_headset, Boolean is_enter)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_TEST_MODE(is_enter);
        }

        /// <summary>
        /// Returns whatever bytes the MP read yields; no length check is made here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] AW_READ_MP_DATA(Boolean is_headset, Byte mp_id)
        {

            this.setRemoteMode(is_headset);
            return this._dev.send_OTA_CMD_READ_MP_DATA(mp_id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_MP_DATA(Boolean is_headset, Byte mp_id, Byte[] data)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(mp_id, data);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] AW_READ_I2C(Boolean is_headset, byte slave_address, byte address_size, uint read_address, byte read_size)
        {
            this.setRemoteMode(is_headset);
            return this._dev.send_OTA_CMD_READ_I2C(slave_address, address_size, read_address, read_size);
           
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_I2C(Boolean is_headset, byte slave_address, byte[] data)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_I2C(slave_address, data);
            
        }

        /// <summary>
        /// Test station info is stored as UTF-8 text in its MP data entry: the write encodes with
        /// Encoding.UTF8 and the read decodes with Utils.getUTF8.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string AW_READ_TEST_STATION_INFO(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return Utils.getUTF8(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_TEST_STATION_INFO));
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_TEST_STATION_INFO(Boolean is_headset, String info)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_TEST_STATION_INFO, Encoding.UTF8.GetBytes(info));
        }



        /// <summary>
        /// The three mic-control methods send the same DSP command with the same leading arguments
        /// and differ only in the last two: (0,1) here, (1,1) for the reference mic and (0,0) for
        /// normal processing. The name also goes into the error text.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MIC_CTRL_PRIMARY_MIC_ONLY()
        {
            this.setRemoteMode(true);
            String name = "HID_AW_HANDSET_MIC_MIC1"; //HID_AW_HANDSET_MIC_MIC1
            if (!this._dev.send_DSP_Command(name, 0x26, 11, 0, 1))
            {
                throw new Exception(name + " fail");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MIC_CTRL_REFERENCE_MIC_ONLY()
        {
            this.setRemoteMode(true);
            String name = "HID_AW_HANDSET_MIC_MIC2"; //HID_AW_HANDSET_MIC_MIC2
            if (!this._dev.send_DSP_Command(name, 0x26, 11, 1, 1))
            {
                throw new Exception(name + " fail");
            }
        }



        /// <summary>
        /// Sets the static IS_279 flag before sending EQ on or off; a false return throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SPK_EQ_ON_OFF(bool isON)
        {
            this.setRemoteMode(true);
            TwsTester.MMI_Commands.IS_279 = true;
            if (!this._dev.send_MMI_command(isON ? MMI_Commands_279.APP_MMI_DSP_EQ_ON : MMI_Commands_279.APP_MMI_DSP_EQ_OFF))
            {
                throw new Exception("AW_SPK_EQ_ON_OFF fail");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MIC_CTRL_NORMAL_DUAL_MIC_PROCESS()
        {
            this.setRemoteMode(true);
            String name = "HID_AW_HANDSET_MIC_NORMAL";
            if (!this._dev.send_DSP_Command(name, 0x26, 11, 0, 0))
            {
               throw new Exception(name + " fail");
            }
        }

        /// <summary>
        /// Sends 1U to enable and 0U to disable.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_MIC_NR_ENABLE(bool is_nr_enable)
        {
            this.setRemoteMode(true);
            String name = "HID_AW_HANDSET_MIC_NR_ENABLE"; //MIC NR Enable
            if (!this._dev.send_DSP_Command(name, 0x09, is_nr_enable?1U:0U))
            {
                throw new Exception(name + " fail");
            }
        }


        /// <summary>
        /// Only a device whose HID object reports the AWTXh vendor type can return this; any other
        /// device throws "Not Support". No mode change is made.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string AW_GET_USB_FW_VERSION()
        {
            if (IS_Holtek)
            {
                return this._dev.HIDObj.ystech_read_fw_version();
            }
            else {
                throw new Exception("Not Support");
            }
        }

        /// <summary>
        /// name must be a FileSystemTable.ImageName member name, or Enum.Parse throws
        /// ArgumentException before anything is read.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string AW_GET_VERSION(Boolean is_headset,String name)
        {
            this.setRemoteMode(is_headset);

            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            return this._dev.readImageVersion(signature);
        }

        /// <summary>
        /// Static and Synchronized, so it locks on the type rather than on an instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static String AW_GET_IMAGE_FILE_VERSION_SMALLEST(string filename)
        {
            return Utils.uintToVersionText(AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(filename));
        }

        /// <summary>
        /// Parses the file and takes the lowest customer_version among the IMAGE_NAME_VERSION
        /// entries, skipping any entry that is absent. It starts at 0xFFFFFFFF, which is also the
        /// result when no entry is present. MCU 0x01020300 and DSP 0x01020100 give 0x01020100. A
        /// missing file throws from File.ReadAllBytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static UInt32 AW_GET_IMAGE_FILE_VERSION_SMALLEST_UINT(string filename)
        {
            ReadImageFile rif = new ReadImageFile(System.IO.File.ReadAllBytes(filename),true);
            UInt32 cust_min_number = 0xFFFFFFFF;

            foreach (string name in IMAGE_NAME_VERSION)
            {
                FileSystemTable.ImageName item = (FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name);
                ReadImageFile.ImageInfo ii = rif.getImageInfo(item);
                if (ii != null && ii.customer_version < cust_min_number)
                {
                    cust_min_number = ii.customer_version;
                }
            }

            return cust_min_number;
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_GET_CUST_VERSION_SMALLEST(Boolean is_headset)
        {
            return Utils.uintToVersionText(AW_GET_CUST_VERSION_SMALLEST_UINT(is_headset));
        }


        /// <summary>
        /// Queries each listed image on the device; setRemoteMode runs for every name but only
        /// changes the mode the first time. Images with no version return 0xFFFFFFFF, so they never
        /// become the minimum unless all of them do. Each value and the result are logged in hex.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public UInt32 AW_GET_CUST_VERSION_SMALLEST_UINT(Boolean is_headset)
        {

            UInt32 cust_min_number = 0xFFFFFFFF;

            foreach (string name in IMAGE_NAME_VERSION)
            {
                UInt32 cust_number = AW_GET_CUST_VERSION_UINT(is_headset, name);

                LogBinMsg.getLog().log(name + "=" + cust_number.ToString("X"));
                if (cust_number < cust_min_number)
                {
                    cust_min_number = cust_number;
                }
            }
            LogBinMsg.getLog().log("AW_GET_CUST_VERSION_SMALLEST_UINT=0x" + cust_min_number.ToString("X"));

            return cust_min_number;
        }

        /// <summary>
        /// An empty reply gives 0xFFFFFFFF. Otherwise the bytes are reversed and read with
        /// BitConverter, which on a little-endian machine reads the device bytes as big-endian, so
        /// 01 02 03 04 becomes 0x01020304. Fewer than four bytes make BitConverter throw
        /// ArgumentException.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public UInt32 AW_GET_CUST_VERSION_UINT(Boolean is_headset, String name)
        {
            this.setRemoteMode(is_headset);

            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));

            byte[] custom_def = _dev.readCustomer_Defined_Version_bytes(signature);

            if(custom_def.Length == 0)
            {
                return 0xFFFFFFFF;
            }

            Array.Reverse(custom_def);

            return BitConverter.ToUInt32(custom_def,0);
        }


        /// <summary>
        /// Same lookup as AW_GET_CUST_VERSION_UINT, but the device layer formats the text.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_GET_CUST_VERSION(Boolean is_headset, String name)
        {
            this.setRemoteMode(is_headset);

            byte[] signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            return this._dev.readCustomer_Defined_Version(signature);
        }


        /// <summary>
        /// Both branches set the static IS_279 flag and send the same DUT command; is_headset only
        /// changes which mode is selected first.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_ENTER_DUT_MODE(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            if (is_headset)
            {
                TwsTester.MMI_Commands.IS_279 = true;
                if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_ENABLE_DUT))
                {
                    throw new Exception("Enable DUT fail");
                }
            }
            else
            {
                TwsTester.MMI_Commands.IS_279 = true;//這個覺得要開 因為第一板有問題不受mmi影響
                if (!this._dev.send_MMI_command(MMI_Commands_279.APP_MMI_ENABLE_DUT))
                {
                    throw new Exception("Enable DUT fail");
                }
            }
        }


        /// <summary>
        /// The serial text is stored as UTF-8 bytes, with no length limit checked here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_SN(Boolean is_headset, String sn)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN, System.Text.Encoding.UTF8.GetBytes(sn));
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_READ_SN(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getUTF8(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN));
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_READ_PRODUCT_TYPE(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getUTF8(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_PRODUCT_TYPE_ID));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_READ_MODEL_ID(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getUTF8(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_MODEL_ID));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_READ_EDITION_ID(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getUTF8(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_EDITION_ID));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_EDITION_ID(Boolean is_headset, String sn)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_EDITION_ID, System.Text.Encoding.UTF8.GetBytes(sn));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_MODEL_ID(Boolean is_headset, String model_id)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_MODEL_ID, System.Text.Encoding.UTF8.GetBytes(model_id));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_PRODUCT_TYPE(Boolean is_headset, String product_type)
        {
            this.setRemoteMode(is_headset);
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_PRODUCT_TYPE_ID, System.Text.Encoding.UTF8.GetBytes(product_type));
        }



        [MethodImpl(MethodImplOptions.Synchronized)]
        public String AW_READ_BD_ADDRESS(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getBdAddrText(this._dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_BD));
        }


        /// <summary>
        /// Colons are removed, the text is parsed by Utils.fromStr and the bytes are reversed, so
        /// "11:22:33:44:55:66" parsed as 11 22 33 44 55 66 is sent as 66 55 44 33 22 11. The length
        /// check comes after setRemoteMode, so a bad address still switches the mode before it
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_WRITE_BD_ADDRESS(Boolean is_headset, String bd_address)
        {
            this.setRemoteMode(is_headset);
            byte[] data = TwsTester.Utils.fromStr(bd_address.Replace(":", ""));
            Array.Reverse(data);
            if (data.Length != 6)
            {
                throw new Exception("Length of BD Address should be 6");
            }
            this._dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_BD, data);
        }


        /// <summary>
        /// Reads the name entry from the customization data rather than MP data and decodes it as
        /// UTF-8.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public String READ_DEVICE_NAME(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            return TwsTester.Utils.getUTF8(this._dev.send_OTA_CMD_READ_CUST_INFO(Cust_Image.CUST_IDS_NAME_SETTING_279));
        }

        /// <summary>
        /// The device layer returns -1 when there is no reply, which becomes an exception here; any
        /// other value is returned unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int AW_GET_BAT_VOLTAGE(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            int bat = this._dev.send_OTA_CMD_GET_BATTERY();
            if (bat == -1)
            {
                throw new Exception("No Response");
            }
            return bat;
        }

        /// <summary>
        /// Copies the two RSSI fields from the device reply into a new VELROVIO.AW_SPP.RSSI_VALUE.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VELROVIO.AW_SPP.RSSI_VALUE AW_GET_RSSI(Boolean is_headset)
        {
            this.setRemoteMode(is_headset);
            var rssi = this._dev.send_OTA_CMD_GET_RSSI();
            return new VELROVIO.AW_SPP.RSSI_VALUE
            {
                Left_AP_RSSI = rssi.Left_AP_RSSI,
                Right_AP_RSSI = rssi.Right_AP_RSSI
            };
        }

        /// <summary>
        /// Checks the vendor type of _hid itself, whereas the vendor properties below read
        /// _dev.HIDObj; a device other than AWTXh throws "not_support".
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_ENTER_LL_TEST_MODE(Boolean isEnter)
        {
            if (this._hid.getVendorType() != HID.VendorType.AWTXh)
            {
                throw new Exception("not_support");
            }
            this._hid.ystech_LL_Test_Mode(isEnter);
        }

        /// <summary>
        /// Always sends the mode, even when it is already set, then requires an OK reply to the
        /// probe and clears the device layer's cached data.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_REMOTE_MODE(bool is_remote)
        {
            this._dev.send_REMOTE_SET_MODE(is_remote);
            if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240).IS_OK)
            {
                throw new Exception("No Response");
            }
            this._dev.clearCacheData();
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public HID_Mode AW_GET_REMOTE_MODE()
        {
            return this._dev.send_REMOTE_GET_MODE();
        }

        /// <summary>
        /// Passes a 1500 timeout, while isConnected uses the device layer's default.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public HID_Connection_Status AW_GET_REMOTE_CONNECT_STATUS()
        {
            return this._dev.send_REMOTE_GET_CONNECT_STATUS(1500);
        }


        /// <summary>
        /// The ID is sent as BitConverter bytes in machine order, so on a little-endian machine
        /// 0x1234 goes out as 34 12; AW_SET_HID_PID does the same.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_HID_VID(UInt16 vid)
        {
            if (this._hid.getVendorType() != HID.VendorType.AWTXh)
            {
                throw new Exception("not_support");
            }
            this._dev.HIDObj.ystech_set_vid(BitConverter.GetBytes(vid));

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_HID_PID(UInt16 pid)
        {
            if (this._hid.getVendorType() != HID.VendorType.AWTXh)
            {
                throw new Exception("not_support");
            }
            this._dev.HIDObj.ystech_set_pid(BitConverter.GetBytes(pid));

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AW_SET_HID_DEVICE_NAME(String name)
        {
            if (this._hid.getVendorType() != HID.VendorType.AWTXh)
            {
                throw new Exception("not_support");
            }
            this._dev.HIDObj.ystech_set_usb_name(name);
        }



        /// <summary>
        /// These read _hid directly, while the vendor properties below read _dev.HIDObj and return
        /// false when it is null.
        /// </summary>
        public UInt16 VID { get { return _hid.VID; } }
        public UInt16 PID { get { return _hid.PID; } }

        public Boolean IS_HID_Connected { get { return _hid.IsConnected; } }
        public Boolean IS_Holtek { get { return (this._dev.HIDObj == null ? false : (this._dev.HIDObj.getVendorType() == HID.VendorType.AWTXh)); } }

        public Boolean IS_MXIC { get { return (this._dev.HIDObj == null ? false : (this._dev.HIDObj.getVendorType() == HID.VendorType.AWTXm)); } }



        /// <summary>
        /// Opens the first matching device, routes _dev through it and probes it with an 800
        /// timeout, retrying once. An AW_Exception with not_app_mode is accepted, so a device
        /// outside app mode still opens; any other failure propagates before the event handlers are
        /// attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public  void open(UInt16 vid, UInt16 pid)
        {

           
            this._hid.connect_auto_select(vid, pid);
            this._dev.enableHIDMode(this._hid);
           
            try {
                UInt32 start_address = 240;
                if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(start_address, timeout: 800).IS_OK)
                {
                    _log.log("retry_first_command==============================");

                    if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(start_address, timeout: 800).IS_OK)
                    {
                        throw new Exception("No Response");
                    }
                }
            }
            catch (VELROVIO.AW_Exception awe){
                if (awe.ErrorCode != VELROVIO.AW_ErrorCode.not_app_mode) {
                    throw awe;
                }
            }
            
            // Removing before adding keeps a single subscription when open is called again on the
            // same instance.
            _dev.onHIDScanResult -= _dev_onHIDScanResult;
            _dev.onHIDScanResult += _dev_onHIDScanResult;

            _dev.AllDataEvent -= _dev_AllDataEvent;
            _dev.AllDataEvent += _dev_AllDataEvent;


        }


        /// <summary>
        /// Same as open(vid, pid) but by device path and without the not_app_mode allowance, so any
        /// probe error propagates.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void open(string path)
        {
                this._hid.connect_auto_select(path);
                this._dev.enableHIDMode(this._hid);
                UInt32 start_address = 240;
                if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(start_address, timeout: 800).IS_OK)
                {
                    _log.log("retry_first_command==============================");
                    if (!this._dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(start_address, timeout: 800).IS_OK)
                    {
                        throw new Exception("No Response");
                    }
                }

                _dev.onHIDScanResult -= _dev_onHIDScanResult;
                _dev.onHIDScanResult += _dev_onHIDScanResult;

                _dev.AllDataEvent -= _dev_AllDataEvent;
                _dev.AllDataEvent += _dev_AllDataEvent;

        }

        /// <summary>
        /// Turns device status events into onConnectionStatusChanged. Only 12-byte messages of
        /// event type 0x0E with 0xE3 at index 10 qualify. Index 11 equal to 0x01 gives Disconnect,
        /// and any other value, such as 0x00 or 0x05, gives Connected. Exceptions, including those
        /// thrown by subscribers, are logged and stop processing of the rest of the list.
        /// </summary>
        private void _dev_AllDataEvent(object sender, List<ResMessage> list)
        {
            try {
                if (this.onConnectionStatusChanged != null)
                {
                    foreach (ResMessage rm in list)
                    {
                        //SPP 事件
                        //EVENT_SPP_REMOTE_STATUS_INFO = 0xE3
                        //remote_create_connect = 0,
                        //remote_disconnect = 0x01,
                        if (rm.raw_data != null && rm.raw_data.Length == 12 && rm.event_type == 0x0E && rm.raw_data[10] == 0xE3)
                        {
                            HID_Connection_Status status = rm.raw_data[11] == 0x01 ? HID_Connection_Status.Disconnect : HID_Connection_Status.Connected;
                            onConnectionStatusChanged?.Invoke(this,status);
                        }
                    }
                }
            }
            catch (Exception ee) {
                this._log.writeError(ee);
            }
            
        }

        /// <summary>
        /// Relays each scan result with the original sender, not this object.
        /// </summary>
        protected void _dev_onHIDScanResult(object sender, T_GAP_INQUIRY_RESULT_INFO rm)
        {
            if (this.onHIDScanResult != null)
            {
                this.onHIDScanResult(sender, rm);
            }
        }

        /// <summary>
        /// Stops the scan thread and tries to leave remote mode with a 500 timeout, printing any
        /// error. It then closes the HID handle and the device layer and detaches the scan relay.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void close()
        {
            stopContinueScan();
            try
            {
                this._dev.send_REMOTE_SET_MODE(false, 500);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            this._hid.close();
            this._dev.close(false);
            this._dev.onHIDScanResult -= _dev_onHIDScanResult;
        }

        /// <summary>
        /// Lists HID devices of the four handled vendor types and drops all others.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<AW_HID_Info> getHIDInfos()
        {
            List<HID_LIST.HID_Info> data = HID_LIST.GetHidDeviceAllListInfo(null, null);
            List<AW_HID_Info> ret = new List<AW_HID_Info>();
            foreach (HID_LIST.HID_Info item in data)
            {
            switch (HID_LIST.getVendorType(item))
                {

                    case HID.VendorType.AWTXh:
                    case HID.VendorType.AWTXm:
                    case HID.VendorType.AWTXhm:
                    case HID.VendorType.RTK:

                       ret.Add(item.to_AW_HID_Info());
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// VendorType.none matches every device. Short IDs taken from the paths are deduplicated in
        /// first-seen order, and null IDs are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static List<string> getPIDVID(TwsTester.hid.HID.VendorType vt)
        {
            List<HID_LIST.HID_Info> data = HID_LIST.GetHidDeviceAllListInfo(null, null);
            List<string> ret = new List<string>();
            foreach (HID_LIST.HID_Info item in data)
            {
                if (vt == HID.VendorType.none || vt == HID_LIST.getVendorType(item))
                {
                    String id = HID_WIN.getShortID(item.Path);
                    if (id != null && !ret.Contains(id))
                    {
                        ret.Add(id);
                        Console.WriteLine(id);
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Same deduplication over all HID paths, with no vendor filter.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<String> getPIDVID()
        {
            List<string> data = HID_LIST.GetHidDeviceAllList(null, null);
            List<String> ret = new List<string>();
            foreach (string item in data)
            {
                String id = HID_WIN.getShortID(item);
                if (id != null && !ret.Contains(id))
                {
                    ret.Add(id);
                    Console.WriteLine(id);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the keys of the AWTXh device map and discards the values.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<string> getHidDeviceList()
        {
            Dictionary<string, string> deviceIds = HID_LIST.GetHidDeviceByType(HID.VendorType.AWTXh);
            List<string> ret = new List<string>();
            ret.AddRange(deviceIds.Keys); 
            return ret;
        }

    }
}
