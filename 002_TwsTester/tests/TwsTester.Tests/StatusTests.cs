/*
 * Checks DeviceObj's status and production-data commands on a live Device. These cover reading and
 * writing MP data, battery, RSSI and GRS status, IO levels, I2C, handover and customer info, and
 * how error statuses become exceptions. ShortReplyIsRefused puts a Proxy between DeviceObj and the
 * device to trim selected replies by one byte. CollectionAssert compares byte arrays through their
 * hex strings.
 */
using System;
using System.Linq;
using TwsTester.enum_struct;
using TwsTester.ota_rd;
using VELROVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 5: production data and status.
    /// </summary>
    public class StatusTests
    {
        [Fact]
        public void ProductionDataAndStatus()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                CollectionAssert(new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11 }, dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_BD));
                dev.send_OTA_CMD_WRITE_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN, new byte[] { 0x53, 0x4E, 0x31 });
                CollectionAssert(new byte[] { 0x53, 0x4E, 0x31 }, dev.send_OTA_CMD_READ_MP_DATA(MP_Struct.MP_IDS_COMMODITY_SN));

                Assert.Equal(3950, dev.send_OTA_CMD_GET_BATTERY());
                AW_SPP.RSSI_VALUE rssi = dev.send_OTA_CMD_GET_RSSI();
                // The four RSSI fields are read as signed bytes in this order: left AP, right AP,
                // left PTP, right PTP.
                Assert.Equal(new sbyte[] { -45, -50, -38, -39 }, new[] { rssi.Left_AP_RSSI, rssi.Right_AP_RSSI, rssi.Left_PTP_RSSI, rssi.Right_PTP_RSSI });
                Assert.Equal(AW_SPP.GRS_STATUS.GRS_L, dev.send_OTA_CMD_GRS_STATUS());
                Assert.Equal(2, (int)dev.send_OTA_CMD_GRS_STATUS2());

                dev.send_OTA_CMD_SET_IO_LEVEL(3, 1);
                // Setting IO pin 3 to 1 shows up as index 3 of the five-entry level array.
                CollectionAssert(new byte[] { 0, 0, 0, 1, 0 }, dev.send_OTA_CMD_GET_IO_LEVEL());
                dev.send_OTA_CMD_SET_LED(2);
                dev.send_OTA_CMD_TEST_MODE(true);
                dev.send_OTA_CMD_WRITE_I2C(0x50, new byte[] { 0x10, 0xAA, 0xBB });
                // The write sends register 0x10 followed by two data bytes. The read uses a 1-byte
                // register address of 0x10 and a count of 2, so it returns those same two bytes.
                CollectionAssert(new byte[] { 0xAA, 0xBB }, dev.send_OTA_CMD_READ_I2C(0x50, 1, 0x10, 2));
            }
        }

        [Fact]
        public void HandoverMovesTheLinkToTheOtherBud()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // Handover fails until OTA mode is on.
                Assert.False(dev.send_OTA_CMD_HANDOVER(300));

                dev.send_OTA_MODE(true);
                Assert.True(dev.send_OTA_CMD_HANDOVER());
                Assert.Equal(AW_SPP.GRS_STATUS.GRS_R, dev.send_OTA_CMD_GRS_STATUS());
                // After the handover the reply comes from the other bud, so both the GRS status
                // and the battery value (3900 instead of 3950) change.
                Assert.Equal(3900, dev.send_OTA_CMD_GET_BATTERY());
            }
        }

        [Fact]
        public void CustomerInfoComesFromTheCustDefaultImage()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // Before the CustDefault image is written, the TWS setting reads back empty.
                Assert.Empty(dev.send_OTA_CMD_READ_CUST_INFO(Cust_Image.CUST_IDS_TWS_SETTING));
                dev.writeFlashOTA2(new ReadImageFile(Images.CustDefault(true).ToArray(), true).getImageList(false));

                CollectionAssert(new byte[] { 0x03 }, dev.send_OTA_CMD_READ_CUST_INFO(Cust_Image.CUST_IDS_TWS_SETTING));
                // A TWS setting of 0x03 makes get_IS_Stereo return false.
                Assert.False(dev.get_IS_Stereo());
            }
        }

        [Fact]
        public void StatusThatIsNotOkThrows()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // Two error formats are checked: an unknown MP id gives a plain "Response fail",
                // while a bad IO pin gives the status code in hex.
                Assert.Equal("Response fail", Assert.Throws<Exception>(() => dev.send_OTA_CMD_READ_MP_DATA(0x77)).Message);
                Assert.Equal("Response Fail (0x2)", Assert.Throws<Exception>(() => dev.send_OTA_CMD_SET_IO_LEVEL(9, 1)).Message);
                dev.send_MMI_command(MMI_Commands_279.APP_MMI_ANSWER_CALL);
                // Once a call has been answered, erasing the load region throws the dedicated
                // on-call exception instead of a plain Exception.
                Assert.Throws<AW_HS_Oncall_Exception>(() => dev.send_OTA_CMD_ERASE_LOAD_REGION());
            }
        }

        [Fact]
        public void ShortReplyIsRefused()
        {
            using (Device device = new Device(Device.Chip327))
            using (Proxy proxy = new Proxy(device.Port, null, f =>
            {
                // Trims the last byte from selected device replies and lowers the length in byte 8
                // by one to match. For example, a 21-byte reply with length 11 becomes a 20-byte
                // reply with length 10, so the Proxy still frames it correctly.
                if (f[2] == 0x01 && (f[10] == 0x03 || (f[10] == 0x06 && (f.Length == 21 || f.Length == 13))))
                {
                    f = f.Take(f.Length - 1).ToArray();
                    f[8]--;
                }
                return f;
            }))
            {
                // Connecting through proxy.Port is what sends every reply through the filter
                // above.
                DeviceObj dev = device.Connect(proxy.Port);
                Assert.StartsWith("response_length_not_enough", Assert.Throws<Exception>(() => dev.send_ReadReg(0x40001000)).Message);
                Assert.Equal("CMD_GET_FILESYSTEM_INDEX response error", Assert.Throws<Exception>(() => dev.send_OTA_CMD_GET_FILESYSTEM_INDEX(0)).Message);
                // An erase reply without its status byte is not read past its end.
                dev.send_OTA_MODE(true);
                dev.send_OTA_CMD_ERASE_LOAD_REGION();
            }
        }

        /// <summary>
        /// Comparing the BitConverter hex strings, such as "AA-BB", makes a failure show both
        /// arrays in readable form.
        /// </summary>
        private static void CollectionAssert(byte[] expected, byte[] actual)
        {
            Assert.Equal(BitConverter.ToString(expected), BitConverter.ToString(actual));
        }
    }
}
