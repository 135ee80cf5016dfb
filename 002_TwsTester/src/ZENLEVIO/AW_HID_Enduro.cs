/*
 * Drives firmware updates and factory commands on a headset over a HID link, with a DeviceObj that
 * carries every request once open has connected the HID object. Callers load images through the
 * setters into ReadImageFile fields, then call update: audio data alone is written directly, while
 * one or two headset images are sorted into left and right by checkImage and flashed side by side.
 * The side the device reports through its GRS status is flashed first, then a handover switches to
 * the other side. Progress is the device's loaded count against _total_image_length, and each step
 * text goes to a field, the console and an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TwsTester.ota_rd;
using TwsTester;
using VELROVIO;
using TwsTester.hid;
using TwsTester.enum_struct;
using System.IO;
using GRS_STATUS = VELROVIO.AW_SPP.GRS_STATUS;

namespace ZENLEVIO
{
    public class AW_HID_Enduro
    {
        private LogBinMsg _log = LogBinMsg.getLog();
        /// <summary>
        /// Connected by open; every device command below goes through _dev, which open switches
        /// into HID mode on this object.
        /// </summary>
        protected HID _hid = new HID();
        protected DeviceObj _dev = new DeviceObj();
        /// <summary>
        /// Filled by update_aw and update_audio_data and emptied by clearUpdateInfo; after a
        /// headset failure Headset_new_version holds "Update Fail : " plus the error text.
        /// </summary>
        public string Headset_old_version = "";
        public string Headset_new_version = "";
        public string Dongle_old_version = "";
        public string Dongle_new_version = "";
        public string USB_old_version = "";
        public string USB_new_version = "";

        /// <summary>
        /// Latest step text, set only through setStepInfo and read by getUpdateStepInfo.
        /// </summary>
        private string _updateStepInfo="";
        //Image
        private ReadImageFile _rif_headset1;
        /// <summary>
        /// Slots 1 and 2 hold the images as loaded, in either order; checkImage copies them into
        /// the left and right fields that update_aw uses.
        /// </summary>
        private ReadImageFile _rif_headset2;
        private ReadImageFile _rif_headset_left;
        private ReadImageFile _rif_headset_right;

        /// <summary>
        /// Audio-data image; it is flashed on its own only when neither headset slot is loaded.
        /// </summary>
        private ReadImageFile _rif_audio_data;
        /// <summary>
        /// Set by the headset catch blocks and cleared by clearUpdateInfo; the dongle and USB flags
        /// are only ever cleared here.
        /// </summary>
        public bool IsUpdateFailHeadset;
        public bool IsUpdateFailDongle;
        public bool IsUpdateFailUSB;

        // Delegate
        public delegate void HIDUpdateMessageEventHandler(string msg);
        /// <summary>
        /// Raised synchronously by setStepInfo on the thread that runs the update.
        /// </summary>
        public event HIDUpdateMessageEventHandler onHIDUpdateMessageEvent;


        /// <summary>
        /// Leaves _rif_audio_data loaded, so a later update with no headset image takes the
        /// audio-data path.
        /// </summary>
        public void clearImageInfo()
        {
            _rif_headset1 = null;
            _rif_headset2 = null;
            _rif_headset_left = null;
            _rif_headset_right = null;
        }
        public static void abort()
        {
            DeviceObj.abort();
        }

        public void power_off()
        {
            // The reply is not checked, unlike AW_POWER_OFF, which also sets MMI_Commands.IS_279
            // first.
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS, null, 3000);
        }

        public void start_log()
        {

            // Each call starts a new unsplit text log named from the local time to the second, and
            // turns logging back on.
            string filenameNC = "aw_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".txt";
            TwsTester.LogBinMsg.getLog().changeLogTextFilename(filenameNC);
            LogBinMsg.IsSplitLogFile = false;
            LogBinMsg.DisableLog = false;
        }
        public void close_log()
        {
            // Errors while closing the log are swallowed, so calling this with no open log does
            // not throw.
            try
            {
                LogBinMsg.DisableLog = true;
                LogBinMsg.getLog().closeLogFile();
            }
            catch { }
        }
        /// <summary>
        /// Denominator for getProgress; it is reset before each update and set again per side, so
        /// progress starts from zero for the second side.
        /// </summary>
        private int _total_image_length = 0;
        /// <summary>
        /// Set only after a write finishes; update throws "NO Update" when it stays false.
        /// </summary>
        private bool _has_update = false;

        /// <summary>
        /// Returns 0 on success, -7 for the on-call exception and -5 for the abort exception; any
        /// other failure is thrown. For example, loaded images with a GRS status that is neither
        /// left nor right flash nothing and end in "NO Update".
        /// </summary>
        public int update()
        {
            if (_rif_headset1 == null && _rif_headset2 == null && _rif_audio_data != null)
            {
                return update_audio_data();
            }
            else
            {
                try
                {
                    clearUpdateInfo();
                    setStepInfo("CheckImage");
                    // Throws if both slots hold the same side; that exception is not caught here
                    // and reaches the caller.
                    checkImage();

                    // Must follow checkImage, which rebuilds the left and right fields; before it
                    // they could still point at images from an earlier run.
                    if (_rif_headset_left != null)
                    {
                        _rif_headset_left.remove(FileSystemTable.ImageName.AUDIO_DATA);
                    }
                    if (_rif_headset_right != null)
                    {
                        _rif_headset_right.remove(FileSystemTable.ImageName.AUDIO_DATA);
                    }
                    update_aw();
                }
                catch (AW_HS_Oncall_Exception)
                {
                    return -7;
                }
                catch (AW_Abort_Exception)
                {
                    return -5;
                }
                if (!_has_update)
                {
                    throw new Exception("NO Update");
                }
            }
            return 0;
        }
        public String getUpdateStepInfo()
        {
            return _updateStepInfo;
        }
        /// <summary>
        /// Rounded percentage, e.g. 50000 bytes loaded of 200000 gives 25. The zero check returns 0
        /// before any image length is known.
        /// </summary>
        public int getProgress()
        { 
            if (_total_image_length == 0)
            {
                return 0;
            }

            return (int)Math.Round(_dev.LoadedCount * 100.0 / _total_image_length);
        }
        /// <summary>
        /// Returns -1 when no audio data is loaded and 0 after one write. It does not call
        /// clearUpdateInfo, so version fields and flags from an earlier run stay as they were.
        /// </summary>
        public int  update_audio_data()
        {
            if (_rif_audio_data == null)
            { return -1; }

            if (_rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA) == null)
            {
                throw new Exception("No Audio Data Image");
            }

            List<ReadImageFile.ImageInfo> update_list = new List<ReadImageFile.ImageInfo>();
            update_list.Add(_rif_audio_data.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA));

            _total_image_length = 0;
            try
            {
                if (!_hid.IsConnected)
                {
                    throw new Exception("No HID Connection");
                }

                {
                    try
                    {
                        // The image length is set before resetCount so getProgress never divides a
                        // fresh count by an old total.
                        _total_image_length = _rif_audio_data.getFullImageLength(false);
                        _dev.resetCount();
                        setStepInfo("VELVEREN Headset (Audio Data) Updating...");
                        _dev.writeFlashOTA2(update_list);
                        _has_update = true;
                        return 0;
                    }
                    catch (Exception et)
                    {
                        IsUpdateFailHeadset = true;
                        Headset_new_version = "Update Fail : " + et.Message;
                        throw et;
                    }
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
            catch (Exception e1)
            {
                // Other errors are logged and rethrown with an "Update Fail : " prefix.
                _log.writeError(e1);
                throw new Exception("Update Fail : " + e1.Message);
            }
        }

        /// <summary>
        /// Flashes the side the device is attached to first, then, only in the GRS states, hands
        /// over and flashes the other side.
        /// </summary>
        private void update_aw()
        {
            if (_rif_headset1 == null && _rif_headset2 == null)
            {
                return;
            }
            _total_image_length = 0;
            try
            {
                if (!_hid.IsConnected)
                {
                    throw new Exception("No HID Connection");
                }
                //Headset
                if (_rif_headset_left != null || _rif_headset_right != null)
                {
                    try
                    {
                        // When the dock flag is set, IS_Stereo stays true without asking the
                        // device, and the stereo image check below is skipped as well.
                        bool IS_Stereo = true;
                        if(!_hid._is_logi_dock)
                        {
                            IS_Stereo = _dev.get_IS_Stereo();
                        }
                        // The reported side picks the order: GRS_L or Standalone_L flashes left
                        // first, GRS_R or Standalone_R flashes right first; any other status
                        // leaves both null and nothing is written.
                        GRS_STATUS status = _dev.send_OTA_CMD_GRS_STATUS(3000);
                        ReadImageFile rif_grs_1 = null, rif_grs_2 = null;
                        if (status == GRS_STATUS.GRS_L || status == GRS_STATUS.Standalone_L)
                        {
                            rif_grs_1 = _rif_headset_left;
                            rif_grs_2 = _rif_headset_right;
                        }
                        else if (status == GRS_STATUS.GRS_R || status == GRS_STATUS.Standalone_R)
                        {
                            rif_grs_1 = _rif_headset_right;
                            rif_grs_2 = _rif_headset_left;
                        }
                        Console.WriteLine("GRS_STATUS=" + status.ToString());
                        if (rif_grs_1 != null)
                        {
                            if(!_hid._is_logi_dock)
                            {
                                if (IS_Stereo)
                                {
                                    // A stereo device accepts only an image whose getDeviceLR text
                                    // is exactly "Stereo".
                                    if (!rif_grs_1.getDeviceLR().Equals("Stereo"))
                                    {
                                        throw new Exception("DUT is Stereo but image not Stereo");
                                    }
                                }
                            }

                           

                            _total_image_length = rif_grs_1.getFullImageLength(false);
                            _dev.resetCount();
                            setStepInfo("VELVEREN Headset (" + rif_grs_1.getDeviceLR() + ") Updating...");

                            // The new version comes from the image file and the old one is read
                            // from the device before the write replaces it.
                            var v1 = Utils.uintToVersionText(rif_grs_1.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                            var v2 = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                            _dev.writeFlashOTA2(rif_grs_1.getImageList(false));

                            // The second side overwrites these fields, so after a two-sided update
                            // they describe the second side.
                            Headset_new_version = v1;
                            Headset_old_version = v2;
                            _has_update = true;
                        }
                        if (rif_grs_2 != null)
                        {
                            // Standalone statuses never reach the handover, so in those states
                            // only the first image is flashed.
                            if (status == GRS_STATUS.GRS_L || status == GRS_STATUS.GRS_R)
                            {
                                //handover
                                if (!_dev.send_OTA_MODE(true))
                                {
                                    throw new Exception("Enter OTA Mode Fail");
                                }
                                if (!_dev.send_OTA_CMD_HANDOVER(5000))
                                {
                                    throw new Exception("Handover Fail");
                                }
                                var status_new = _dev.send_OTA_CMD_GRS_STATUS(3000);
                                setStepInfo("Handover Successfully : " + status.ToString() + " => " + status_new.ToString());
                                // The new status must be known and different from the old one,
                                // e.g. GRS_L becoming GRS_R; an unchanged status would send the
                                // second image to the side just flashed.
                                if (status_new == GRS_STATUS.Unknow)
                                {
                                    throw new Exception("No Response after handover");
                                }
                                if (status == status_new)
                                {
                                    throw new Exception("Handover OK, But GRSS_Status not change");
                                }

                                _total_image_length = rif_grs_2.getFullImageLength(false);
                                _dev.resetCount();
                                setStepInfo("VELVEREN Headset (" + rif_grs_2.getDeviceLR() + ") Updating...");

                                var v1 = Utils.uintToVersionText(rif_grs_2.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version);
                                var v2 = _dev.readCustomer_Defined_Version(ImageSignature.MCU_Code);

                                _dev.writeFlashOTA2(rif_grs_2.getImageList(false));

                                Headset_new_version = v1;
                                Headset_old_version = v2;
                                _has_update = true;
                            }
                        }
                    }
                    catch (Exception e3)
                    {
                        IsUpdateFailHeadset = true;
                        Headset_new_version = "Update Fail : " + e3.Message;
                        throw e3;
                    }
                }

            }
            catch (AW_HS_Oncall_Exception ex)
            {
                throw ex;
            }
            catch (AW_Abort_Exception ex)
            {
                throw ex;
            }
            catch (Exception e1)
            {
                // Any other error is logged once here and rewrapped with the "Update Fail : "
                // prefix.
                _log.writeError(e1);
                throw new Exception("Update Fail : " + e1.Message);
            }
        }
        public bool hasAWImage()
        {
            // Audio data alone does not count as an image here.
            return (_rif_headset1 != null) || (_rif_headset2 != null);
        }
        /// <summary>
        /// Clears both side fields, then fills them from the slots. With one slot loaded only that
        /// side is set; two slots of the same side throw, naming that side.
        /// </summary>
        public void checkImage()
        {
            _rif_headset_left = null;
            _rif_headset_right = null;
            if (_rif_headset1 != null && _rif_headset2 != null && _rif_headset1.isLeft() == _rif_headset2.isLeft())
            {
                throw new Exception("Headset1 image and Headset2 image should not be same side (" + (_rif_headset1.isLeft() ? "Left" : "Right") + ")");
            }
            if (_rif_headset1 != null)
            {
                if (_rif_headset1.isLeft())
                {
                    _rif_headset_left = _rif_headset1;
                }
                else
                {
                    _rif_headset_right = _rif_headset1;
                }
            }
            if (_rif_headset2 != null)
            {
                if (_rif_headset2.isLeft())
                {
                    _rif_headset_left = _rif_headset2;
                }
                else
                {
                    _rif_headset_right = _rif_headset2;
                }
            }
        }

        /// <summary>
        /// Stores the text, prints it, and raises onHIDUpdateMessageEvent when it has handlers.
        /// </summary>
        private void setStepInfo(string info)
        {
            _updateStepInfo = info;
            Console.WriteLine(_updateStepInfo);
            if (onHIDUpdateMessageEvent != null)
            {
                onHIDUpdateMessageEvent(info);
            }
        }

        /// <summary>
        /// Called at the start of a headset update so results from an earlier run do not leak into
        /// this one.
        /// </summary>
        private void clearUpdateInfo()
        {
            Headset_old_version = "";
            Headset_new_version = "";
            Dongle_old_version = "";
            Dongle_new_version = "";
            USB_old_version = "";
            USB_new_version = "";
            IsUpdateFailHeadset = false;
            IsUpdateFailDongle = false;
            IsUpdateFailUSB = false;
            _has_update = false;
        }

        /// <summary>
        /// A null buffer unloads the audio data and returns an empty label. A buffer without an
        /// AUDIO_DATA entry throws and keeps the earlier image, since the field is assigned only
        /// after the check.
        /// </summary>
        public string setAWHeadsetAudioData(byte[] buf)
        {
            if (buf == null)
            {
                _rif_audio_data = null;
                return "";
            }

            ReadImageFile rif = new ReadImageFile(buf, true);
            if (rif.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA) == null)
            {
                throw new Exception("Not Audio Data Image");
            }
            _rif_audio_data = rif;
            return "Audio Data  (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.AUDIO_DATA).customer_version) + ")";
        }
        /// <summary>
        /// A null or missing file unloads the audio data. The file name is recorded only after the
        /// buffer was accepted.
        /// </summary>
        public string setAWHeadsetAudioDataFile(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                _rif_audio_data = null;
                return "";
            }
            byte[] buf = File.ReadAllBytes(filename);
            string ret=setAWHeadsetAudioData(buf);

            _rif_audio_data.filename = filename;
            return ret;
        }
        /// <summary>
        /// Empties slot 1 before checking, so a rejected full image leaves it empty. A buffer that
        /// is not a full image goes to the audio-data setter instead, so the same call can fill
        /// either slot.
        /// </summary>
        public string setAWHeadsetImage(byte[] buf)
        {
            ReadImageFile rif = new ReadImageFile(buf, true);
            _rif_headset1 = null;
            if (rif.isFullImage())
            {
                String str = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
                // Full images must carry an MCU_CODE image_version starting with "2.2".
                if (!str.StartsWith("2.2"))
                {
                    throw new Exception("Not VELVEREN Headset Image : " + str);
                }
                if (!rif.isFullImage())
                {
                    throw new Exception("Not VELVEREN Headset Image File");
                }
                _rif_headset1 = rif;
                return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
            }
            else
            {
                return setAWHeadsetAudioData(buf);
            }
        }
        /// <summary>
        /// The file name is stored only when the buffer landed in slot 1; on the audio-data path it
        /// is stored by neither setter.
        /// </summary>
        public string setAWHeadsetImage1(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                _rif_headset1 = null;
                return "";
            }
            byte[] buf = File.ReadAllBytes(filename);
            string ret=setAWHeadsetImage(buf);

            if (_rif_headset1 != null)
            {
                _rif_headset1.filename = filename;
            }
            return ret;
        }
        /// <summary>
        /// Unlike slot 1, a file that is not a full image is rejected here instead of being loaded
        /// as audio data. The slot keeps its earlier image if a check throws, since it is assigned
        /// last.
        /// </summary>
        public string setAWHeadsetImage2(string filename)
        {
            if (filename == null || !File.Exists(filename))
            {
                _rif_headset2 = null;
                return "";
            }
            ReadImageFile rif = new ReadImageFile(File.ReadAllBytes(filename), true);
            if (!rif.isFullImage())
            {
                throw new Exception("Not VELVEREN Headset Image File");
            }
            String str = rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).image_version;
            if (!str.StartsWith("2.2"))
            {
                throw new Exception("Not VELVEREN Headset Image : " + str);
            }
            _rif_headset2 = rif;

            _rif_headset2.filename = filename;
            return "Headset " + (rif.isLeft() ? "Left" : "Right") + " (" + Utils.uintToVersionText(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).customer_version) + ")";
        }

        /// <summary>
        /// Returns the second byte of the reply to a read of one register. The reply must arrive
        /// within timeout and hold at least two bytes.
        /// </summary>
        public byte AW_READ_MFI(byte register, int timeout = 3000)
        {
            byte mfi_chip_id = 0x04;
            ResReadInfo rri = new ResReadInfo();
            rri.match_seq = new int[] { 0, 1, 2 };
            rri.match_data = new byte[] { 0x50, 0x49, 0x08 }; //PIx
            // The reply matcher is registered before the write so that a fast reply is not missed.
            _dev.addRRI(rri);
            List<byte> list = new List<byte>();
            list.AddRange(new byte[] { 0x50, 0x41, 0x08, 0x00, 0x02 });

            list.Add(mfi_chip_id);
            list.Add(register);
            _dev.write(list.ToArray(), "AW_READ_MFI", true);

            if (!rri.isOK(timeout))
            {
                throw new Exception("No response");
            }
            byte[] buf = rri.getData();
            if (buf == null || buf.Length < 2)
            {
                throw new Exception("response data error");
            }
            return buf[1];
        }
        public int AW_READ_ENC_MIC_GAIN_OFFSET()
        {
            // The first four reply bytes are read as an Int32 in the host's byte order; the write
            // below uses the same order, so values round-trip.
            return BitConverter.ToInt32(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_ENC_MIC_GAIN_CAL), 0);
        }
        public void AW_WRITE_ENC_MIC_GAIN_OFFSET(int offset)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_ENC_MIC_GAIN_CAL, BitConverter.GetBytes(offset));
        }
        /// <summary>
        /// Needs exactly a three-byte reply and returns its last byte; any other reply is thrown as
        /// a space-separated hex dump.
        /// </summary>
        public byte AW_GET_EXPANDER_IO_LEVEL()
        {
            byte[] ret = AW_GET_CUSTOMER_CHANNEL_DATA(new byte[] { 0x01, 0X00 }, 3000);
            if (ret.Length == 3)
            {
                return ret[2];
            }
            throw new Exception("Response Fail=" + BitConverter.ToString(ret).Replace("-", " "));
        }
        public byte[] AW_GET_CUSTOMER_CHANNEL_DATA(byte[] data, int timeout = 3000)
        {
            return _dev.send_Customer_Data_Channel(data, timeout);
        }
        public void AW_MMI_POWER_OFF()
        {
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS, null, 2000);
        }
        public void AW_MMI_HEAR_THROUGH_ON()
        {
            if (!_dev.send_MMI_command(MMI_Commands_279.APP_MMI_DSP_HEAR_THROUGH_ON, null, 3000))
            {
                throw new Exception("No response");
            }
        }
        public void AW_MMI_HEAR_THROUGH_OFF()
        {
            if (!_dev.send_MMI_command(MMI_Commands_279.APP_MMI_DSP_HEAR_THROUGH_OFF, null, 3000))
            {
                throw new Exception("No response");
            }
        }
        public void AW_MMI_DELETE_PAIRED_INFO_REBOOT()
        {
            // Goes through the customer data channel instead of an MMI command, and the reply is
            // ignored.
            _dev.send_Customer_Data_Channel(new byte[] { 0x02 }, 2000);
        }
        public void AW_MMI_DELETE_PAIRED_INFO()
        {
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_DELETE_PAIRED_INFO, null, 3000);
        }
        public void AW_MMI_FACTORY_RESET()
        {
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_FACTORY_RESET, null, 3000);
        }
        public void AW_POWER_OFF()
        {
            // MMI_Commands.IS_279 is static, so setting it here also affects every later MMI call
            // in the process.
            MMI_Commands.IS_279 = true;
            _dev.send_MMI_command(MMI_Commands_279.APP_MMI_POWER_OFF_PRESS, null, 3000);
        }

        public void AW_SET_GPIO_LEVLE(byte gpio_pin, byte gpio_level)
        {
            _dev.send_OTA_CMD_SET_IO_LEVEL(gpio_pin, gpio_level);
        }
        public byte[] AW_GET_GPIO_LEVLE()
        {
            return _dev.send_OTA_CMD_GET_IO_LEVEL();
        }
        public void AW_SET_LED_CURRENT(byte led1, byte led2, byte led3)
        {
            _dev.send_CMD_SET_LED_CURRENT(led1, led2, led3);
        }
        public void AW_SET_LED_PWM(bool enable_pwm, byte led1, byte led2, byte led3)
        {
            _dev.send_CMD_SET_LED_PWM(enable_pwm, led1, led2, led3);
        }
        public void AW_SET_LED_MODE(byte cmd_id)
        {
            _dev.send_OTA_CMD_SET_LED(cmd_id);
        }
        public void AW_ENTER_LED_GPIO_TEST_MODE(bool is_enter)
        {
            _dev.send_OTA_CMD_TEST_MODE(is_enter);
        }

        public byte[] AW_READ_MP_DATA(byte mp_id)
        {
            return _dev.send_OTA_CMD_READ_MP_DATA(mp_id);
        }
        public void AW_WRITE_MP_DATA(byte mp_id, byte[] data)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(mp_id, data);
        }
        public string AW_READ_TEST_STATION_INFO()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_TEST_STATION_INFO));
        }
        public void AW_WRITE_TEST_STATION_INFO(string info)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_TEST_STATION_INFO, Encoding.UTF8.GetBytes(info));
        }

        public void AW_SPK_EQ_ON_OFF(bool isON)
        {
            MMI_Commands.IS_279 = true;
            // Throws when the device does not acknowledge the EQ command within 3000 ms.
            if (!_dev.send_MMI_command(isON ? MMI_Commands_279.APP_MMI_DSP_EQ_ON : MMI_Commands_279.APP_MMI_DSP_EQ_OFF, null, 3000))
            {
                throw new Exception("AW_SPK_EQ_ON_OFF fail");
            }
        }

        public string AW_GET_VERSION(string name)
        {
            // name must exactly match a FileSystemTable.ImageName member; Enum.Parse is
            // case-sensitive here and throws otherwise.
            var signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            return _dev.readImageVersion(signature);
        }
        public string AW_GET_CUST_VERSION(string name)
        {
            var signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            return _dev.readCustomer_Defined_Version(signature);
        }
        /// <summary>
        /// An empty reply gives UInt32.MaxValue. Otherwise the bytes are reversed before
        /// conversion, so on a little-endian host bytes 01 02 03 04 give 0x01020304.
        /// </summary>
        public UInt32 AW_GET_CUST_VERSION_UINT(string name)
        {
            var signature = ImageSignature.getImageSignature((FileSystemTable.ImageName)Enum.Parse(typeof(FileSystemTable.ImageName), name));
            var tmp=_dev.readCustomer_Defined_Version_bytes(signature);
            if(tmp.Length==0)
            {
                return UInt32.MaxValue;
            }
            Array.Reverse(tmp);
            return BitConverter.ToUInt32(tmp, 0);
        }

        /// <summary>
        /// Starts at UInt32.MaxValue, so unreadable images never win unless all five are
        /// unreadable, in which case MaxValue is returned. Each value is logged in hex.
        /// </summary>
        public UInt32 AW_GET_CUST_VERSION_SMALLEST_UINT()
        {
            string[] names = new string[] { "MCU_CODE", "DSP_CODE", "DHA_CODE", "CUST_DEFAULT", "DSP_PARAM" };
            UInt32 ret = UInt32.MaxValue;
            foreach (var n in names)
            {
                var tmp=AW_GET_CUST_VERSION_UINT(n);
                LogBinMsg.getLog().log(n+"="+tmp.ToString("X"));
                if (tmp < ret)
                {
                    ret = tmp;
                }
            }
            LogBinMsg.getLog().log("AW_GET_CUST_VERSION_SMALLEST_UINT=0x" + ret.ToString("X"));
            return ret;
        }

        public void AW_ENTER_DUT_MODE()
        {
            _dev.send_MMI_user_command("enter_dut_in_hid_mode", USER_Commands.enter_dut_in_hid_mode, new byte[] { });
        }

        public void AW_WRITE_SN(string sn)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN, Encoding.UTF8.GetBytes(sn));
        }
        public string AW_READ_SN()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN));
        }
        public string AW_READ_PRODUCT_TYPE()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_PRODUCT_TYPE_ID));
        }
        public string AW_READ_MODEL_ID()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_MODEL_ID));
        }
        public string AW_READ_EDITION_ID()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_EDITION_ID));
        }

        public void AW_WRITE_EDITION_ID(string sn)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_EDITION_ID, Encoding.UTF8.GetBytes(sn));
        }
        public void AW_WRITE_MODEL_ID(string model_id)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_MODEL_ID, Encoding.UTF8.GetBytes(model_id));
        }
        public void AW_WRITE_PRODUCT_TYPE(string product_type)
        {
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_PRODUCT_TYPE_ID, Encoding.UTF8.GetBytes(product_type));
        }
        public string AW_READ_BD_ADDRESS()
        {
            return Utils.getBdAddrText(_dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_BD));
        }
        public void AW_WRITE_BD_ADDRESS(string bd_address)
        {
            // Colons are removed, and the parsed bytes are reversed before sending; exactly six
            // bytes are required, and the check comes after parsing.
            byte[] buf = Utils.fromStr(bd_address.Replace(":", ""));
            Array.Reverse(buf);
            if (buf.Length != 6)
            {
                throw new Exception("Length of BD Address should be 6");
            }
            _dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_BD, buf);
        }
        public string READ_DEVICE_NAME()
        {
            return Utils.getUTF8(_dev.send_OTA_CMD_READ_CUST_INFO(Cust_Image.CUST_IDS_NAME_SETTING_279));
        }

        public int AW_GET_BAT_VOLTAGE()
        {
            // send_OTA_CMD_GET_BATTERY reports no reply as -1, which becomes an exception here.
            int volate = _dev.send_OTA_CMD_GET_BATTERY(3000);
            if (volate == -1)
            {
                throw new Exception("No Response");
            }
            return volate;
        }
        public VELROVIO.AW_SPP.RSSI_VALUE AW_GET_RSSI()
        {
            // Only the left and right RSSI fields are copied into the returned VELROVIO.AW_SPP
            // type.
            var tmp = _dev.send_OTA_CMD_GET_RSSI(3000);
            VELROVIO.AW_SPP.RSSI_VALUE rssi = new VELROVIO.AW_SPP.RSSI_VALUE();
            rssi.Left_AP_RSSI = tmp.Left_AP_RSSI;
            rssi.Right_AP_RSSI = tmp.Right_AP_RSSI;
            return rssi;
        }

        public UInt16 VID { get { return _hid.VID; } }
        public UInt16 PID { get { return _hid.PID; } }

        public bool IS_HID_Connected { get { return _hid.IsConnected; } }

        /// <summary>
        /// Connects, enables HID mode, then negotiates a maximum read length of 240, or 56 for
        /// devices HID_LIST.isDrataTro matches. That request is tried twice at 800 ms before "No
        /// Response" is thrown.
        /// </summary>
        public void open(UInt16 vid, UInt16 pid, string serial_number = null)
        {
            _hid.connect(vid, pid, HID.VendorType.AWTX_enduro, serial_number);
            _dev.enableHIDMode(_hid);

            int TIMEOUT_SAV = ResReadInfo.DefaultTimeout;
            // The shared default timeout is lowered only for this handshake; finally restores it
            // even when open throws.
            ResReadInfo.DefaultTimeout = 800;
            try
            {
                UInt32 read_len = 240;
                if (HID_LIST.isDrataTro(vid, pid))
                {
                    read_len = 56;
                }

                if (!_dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(read_len, 800).IS_OK)
                {
                    _log.log("retry_first_command==============================");
                    if (!_dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(read_len, 800).IS_OK)
                    {
                        throw new Exception("No Response");
                    }
                }
            }
            finally
            {
                ResReadInfo.DefaultTimeout = TIMEOUT_SAV;
            }
        }
        /// <summary>
        /// Expects "VID_PID_SERIAL" with hex VID and PID; e.g. "1234_ABCD_X1" gives vid 0x1234, pid
        /// 0xABCD, serial "X1". A wrong part count or bad hex returns -4, so a serial containing
        /// '_' is refused.
        /// </summary>
        public int open_ex(string vid_pid_serialnumber)
        {
            UInt16 vid, pid;
            string serial_number;
            try
            {
                var tmp = vid_pid_serialnumber.Split('_');
                if (tmp.Length != 3)
                {
                    return -4;
                }
                vid = Convert.ToUInt16(tmp[0], 16);
                pid = Convert.ToUInt16(tmp[1], 16);
                serial_number = tmp[2];

                _log.log("vid=0x" + vid.ToString("X"));
                _log.log("pid=0x" + pid.ToString("X"));
                _log.log("serialnumber=" + serial_number);
            }
            catch (Exception) { return -4; }

            return open_ex(vid, pid, serial_number);
        }
        /// <summary>
        /// Returns 0 on success, -2 or -3 when the exception message equals exactly "No HID
        /// connection" or "No Response", and -1 for any other failure.
        /// </summary>
        public int open_ex(UInt16 vid, UInt16 pid, string serial_number = null)
        {
            try
            {
                open(vid, pid, serial_number);
                return 0;
            }
            catch (Exception ex)
            {
                if (ex.Message != null)
                {
                    if (ex.Message.Equals("No HID connection"))
                    {
                        return -2;
                    }
                    if (ex.Message.Equals("No Response"))
                    {
                        return -3;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Closes the HID link first, then the device object.
        /// </summary>
        public void close()
        {
            _hid.close();
            _dev.close(false);
        }

        public static List<string> getPIDVID()
        {
            return AW_HID_OTA.getPIDVID(TwsTester.hid.HID.VendorType.AWTX_enduro);
        }
        public static List<string> getHidDeviceList()
        {
            // Only the keys of the device map are returned, not the device details.
            var device_list = HID_LIST.GetHidDeviceByType(HID.VendorType.AWTX_enduro, null, null);
            List<string> ret = new List<string>();
            ret.AddRange(device_list.Keys);
            return ret;
        }
    }
}
