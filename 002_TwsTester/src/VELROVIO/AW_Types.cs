namespace VELROVIO
{
    /// <summary>
    /// The names are shown to the user: AW_Exception uses the name as its message when it has
    /// no other.
    /// </summary>
    public enum AW_ErrorCode
    {
        unknown,
        no_response,
        not_app_mode,
        not_headset_image,
        not_dongle_image,
        not_usb_image,
        no_image,
        update_usb_fail,
        lost_connection,
        device_not_found,
        create_connection_fail,
        headset_not_in_dongle,
        image_version_error,
    }

    /// <summary>
    /// The images of a firmware file, by the names of FileSystemTable.ImageName.
    /// </summary>
    public enum AW_ImageName
    {
        MCU_CODE,
        DSP_CODE,
        CUST_DEFAULT,
        DSP_PARAM,
        AUDIO_DATA,
        MP_DATA,
        ANC_Parameter,
        HA_Parameter,
        AP_Parameter,
        AP_Code,
        DHA_CODE,
    }
}
