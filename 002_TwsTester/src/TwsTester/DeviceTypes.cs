using System;

namespace TwsTester
{
    /// <summary>
    /// What OTA command 0x34 asks for; sent as the byte after the opcode.
    /// </summary>
    public enum OPCODE
    {
        Image_version = 0,
        Customer_Defined_Version = 1,
    }

    /// <summary>
    /// The whole GRS status byte of the OTA 0x33 reply. Unknow, outside the byte's range, means no
    /// reply.
    /// </summary>
    public enum GRS_STATUS2
    {
        Unknow = 0x100,
    }

    public enum ConnectionType
    {
        None,
    }

    /// <summary>
    /// Receives each command's outcome; the program that drives DeviceObj hands it in through
    /// DeviceObj.AutoTestCmdMsg.
    /// </summary>
    public interface ICommandMsg
    {
        void appendMsgCmd(string portName, string cmdName, string result, DateTime sendTime, string resultText);
    }

    public interface ICommonRW
    {
        uint common_read_register_PMU(uint addr, int timeout = 2000);
        uint common_read_register(uint addr, int timeout = 2000);
        uint common_flash_get_crc16(uint addr, uint len, int timeout = 3000);
        uint common_flash_get_crc32(uint addr, uint len, int timeout = 3000);
    }
}
