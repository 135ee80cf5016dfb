/*
 * Checks the dongle's remote commands on a live Device: switching between local and remote mode,
 * making and dropping a remote link, and getting an inquiry result back as an event. Each step
 * relies on the state left by the one before it, so the order of calls in RemoteModeAndLink
 * matters. The inquiry test captures the event argument and polls for it with SpinWait.SpinUntil.
 */
using System;
using System.Text;
using System.Threading;
using ZENLEVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 8: dongle remote link and inquiry.
    /// </summary>
    public class RemoteLinkTests
    {
        [Fact]
        public void RemoteModeAndLink()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                Assert.Equal(AW_HID_OTA.HID_Mode.Local, dev.send_REMOTE_GET_MODE());
                dev.send_REMOTE_SET_MODE(true);
                Assert.Equal(AW_HID_OTA.HID_Mode.Remote, dev.send_REMOTE_GET_MODE());

                dev.send_REMOTE_CREATE_CONNET(0, new byte[] { 1, 2, 3, 4, 5, 6 });
                Assert.True(dev.get_IS_REMOTE_CONNECTED());
                dev.send_LQ_DFU_REMOTE_DISCONNECT();
                Assert.False(dev.get_IS_REMOTE_CONNECTED());
                // A second disconnect with no link up is refused, and the message names the
                // command that failed.
                Assert.Equal("Response fail (LQ_DFU_REMOTE_DISCONNECT)", Assert.Throws<Exception>(() => dev.send_LQ_DFU_REMOTE_DISCONNECT()).Message);

                dev.send_TX_DG_CREATE_CONNECT_EX(1, 0x03, null);
                Assert.Equal(AW_HID_OTA.HID_Connection_Status.Connected, dev.send_REMOTE_GET_CONNECT_STATUS());
                dev.send_TX_DG_DISCONNECT_EX(0);
                // Argument checking rejects a null address before anything is sent.
                Assert.Equal("BD_ADDR must be 6 bytes", Assert.Throws<Exception>(() => dev.send_REMOTE_CREATE_CONNET(0, null)).Message);
            }
        }

        [Fact]
        public void InquiryScanReportsThePartnerBud()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                T_GAP_INQUIRY_RESULT_INFO found = null;
                dev.onHIDScanResult += (s, info) => found = info;

                dev.send_LQ_DFU_BT_INQUIRY_SCAN(true);

                Assert.True(SpinWait.SpinUntil(() => found != null, 3000));
                // The address arrives least significant byte first, so this is 11:22:33:44:55:67
                // written in reverse.
                Assert.Equal(new byte[] { 0x67, 0x55, 0x44, 0x33, 0x22, 0x11 }, found.bd_addr);
                Assert.Equal(-52, found.rssi);
                // The name field is padded with NUL bytes, which must be trimmed before comparing.
                Assert.Equal("Earbud R", Encoding.UTF8.GetString(found.name).TrimEnd('\0'));
            }
        }
    }
}
