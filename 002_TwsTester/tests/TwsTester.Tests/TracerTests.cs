/*
 * Checks the text tracer console through DeviceObj. TracerParser reads the device address and
 * link-key records, and NVDS is read and written with tracer commands. getLinkKey returns a
 * dictionary with file, bd_addr and link_key. A missing file is reported inside link_key, and an
 * unusable file argument gives an empty dictionary. The NVDS test shows that a record missing at
 * first can be read back after writing with low-power mode on.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Job 9: tracer console, NVDS and bonding info.
    /// </summary>
    public class TracerTests
    {
        [Fact]
        public void BondingInfoFromTheTracerConsole()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // The address comes back least significant byte first, so this is
                // 11:22:33:44:55:66 reversed.
                Assert.Equal(new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11 }, TracerParser.getBD_ADDR(dev));

                Dictionary<string, string> phone = TracerParser.getLinkKey(dev, "1");
                Assert.Equal("1", phone["file"]);
                Assert.Equal("C1:B2:A3:94:85:76", phone["bd_addr"]);
                Assert.Equal("101112131415161718191A1B1C1D1E1F", phone["link_key"]);

                Assert.Equal("11:22:33:44:55:67", TracerParser.getLinkKey(dev, "236")["bd_addr"]);
                // A file that cannot be read still returns a dictionary, with the error text
                // placed in link_key.
                Assert.Equal("Get File Error", TracerParser.getLinkKey(dev, "9")["link_key"]);
                Assert.Empty(TracerParser.getLinkKey(dev, "x"));
            }
        }

        [Fact]
        public void NvdsWriteInLowPowerMode()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // write_tracer returning true only shows the command was sent; the response from
                // write_tracer_res shows that record 2 does not exist yet.
                Assert.True(dev.write_tracer("tracer nvdsr 2"));
                Assert.Contains("not found", dev.write_tracer_res("tracer nvdsr 2"));

                // Low-power mode is switched on before write_tracer_nvdsw, and the read-back
                // afterwards shows the bdaddr record that the write stored.
                dev.IsEnableLowPowerMode = true;
                Assert.True(dev.write_tracer_nvdsw());

                Assert.Contains("tracer bdaddr 0x00 0x04 0x01 0x00 0x00", dev.write_tracer_res("tracer nvdsr 2"));
            }
        }
    }
}
