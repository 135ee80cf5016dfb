/*
 * Checks that DeviceObj can open a link, identify the chip and read and write registers, both
 * through Device.Connect and through a paired Bluetooth address. It also checks that the link
 * gives up cleanly when the far end stays silent or hangs up. Each Device sits in a using block,
 * so it is disposed even when an assertion fails. The two socket tests instead start their own
 * loopback TcpListener and pass the client stream to enableNetworkStreamMode.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 1: open a link and identify the chip.
    /// </summary>
    public class LinkTests
    {
        [Fact]
        public void OpenLinkAndIdentifyChip()
        {
            using (Device device = new Device(Device.Chip279))
            {
                DeviceObj dev = device.Connect();
                Assert.Equal(Device.Chip279, dev.getChipID());
                Assert.Equal(147, dev.readPartNo());
                // The write must report success before the read-back, so a wrong value in the next
                // assert points at the read path rather than a refused write.
                Assert.True(dev.send_WriteReg(0x40001000, 0xCAFE0001));
                Assert.Equal(0xCAFE0001u, dev.common_read_register(0x40001000));
                dev.close();
            }
        }

        /// <summary>
        /// Chips before 279 read registers with storage reads; 327 reads its part number from
        /// its own PMU register.
        /// </summary>
        [Theory]
        [InlineData(Device.Chip267)]
        [InlineData(Device.Chip327)]
        public void RegistersAreReadThroughTheChipsOwnPath(uint chip)
        {
            using (Device device = new Device(chip))
            {
                DeviceObj dev = device.Connect();
                Assert.Equal(147, dev.readPartNo());
                // Writing at byte offset 8 from BASE_ADDR_PMU and reading PMU index 2 must give
                // the same value, so each PMU index steps 4 bytes (2 × 4 = 8).
                dev.send_WriteReg(DeviceObj.BASE_ADDR_PMU + 8, 0x1234);
                Assert.Equal(0x1234u, dev.common_read_register_PMU(2));
            }
        }

        [Fact]
        public void OpenOverBluetoothFindsThePairedDevice()
        {
            using (Device device = new Device())
            {
                // Pairs the Bluetooth address with the Device's loopback port, so that openSPP2 on
                // that address reaches this Device.
                Environment.SetEnvironmentVariable("BTH_PAIRED_DEVICES", "11:22:33:44:55:66=127.0.0.1:" + device.Port);
                DeviceObj dev = device.Closed(new DeviceObj());
                dev.openSPP2("11:22:33:44:55:66");
                Assert.True(dev.isOpen());
                Assert.Equal(Device.Chip279, dev.getChipID());
                dev.close();

                // An address in the right form but not in BTH_PAIRED_DEVICES gives an exact
                // message, while a dash-separated address only has to start with the format-error
                // text.
                Assert.Equal("bt_address_not_found", Assert.Throws<Exception>(() => dev.openSPP2("11:22:33:44:55:77")).Message);
                Assert.StartsWith("bt_address_format_error", Assert.Throws<Exception>(() => dev.openSPP2("11-22-33-44-55-66")).Message);
            }
        }

        [Fact]
        public void NoReplyWithinTheTimeout()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            DeviceObj dev = new DeviceObj();
            // The listener is started but never accepts or writes, so the connection opens yet no
            // reply ever comes back.
            dev.enableNetworkStreamMode(new TcpClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port).GetStream());

            // A reply that does not arrive within the timeout of 300 gives -1 rather than an
            // exception, while getChipID below throws.
            Assert.Equal(-1, dev.send_OTA_CMD_GET_BATTERY(300));
            Assert.Equal("OTA_CMD_STORAGE_READ fail", Assert.Throws<Exception>(() => dev.getChipID()).Message);
            dev.close();
            silent.Stop();
        }

        /// <summary>
        /// The stream listener ends when the device closes its side, instead of spinning on empty
        /// reads.
        /// </summary>
        [Fact]
        public void ListenerEndsWhenTheDeviceClosesTheLink()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            DeviceObj dev = new DeviceObj();
            dev.enableNetworkStreamMode(new TcpClient("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port).GetStream());
            // The listener thread is held in a non-public field, so reflection is the only way the
            // test can get it and wait for it to end.
            Thread listener = (Thread)typeof(DeviceObj).GetField("_threadNetworkStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dev);

            // Accepting and closing at once makes the read side see end of stream; Join returning
            // true within 3000 ms shows that the thread left its loop.
            server.AcceptTcpClient().Close();
            Assert.True(listener.Join(3000));
            dev.close();
            server.Stop();
        }
    }
}
