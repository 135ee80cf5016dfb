/*
 * Runs flash reads, file-system table parsing, OTA image writes and reply waiting against a Device
 * process. Many tests go through a Proxy whose callbacks see every frame and may count, alter or
 * drop it. Frames are matched by fixed byte positions: bytes 2 and 6 select the sent frames a test
 * watches, and bytes 2, 10 and 11 select replies. Tests check both the device's end state, such as
 * versions read back, and how many frames of a kind crossed the link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwsTester.enum_struct;
using TwsTester.ota_rd;
using VELROVIO;
using Xunit;

namespace TwsTester.Tests
{
    /// <summary>
    /// Jobs 2-4: read flash and checksum it, the file-system table and image versions, and
    /// firmware written over OTA.
    /// </summary>
    public class FlashTests
    {
        /// <summary>
        /// Six version bytes that read back as "2.2.1.0.0.3".
        /// </summary>
        private static readonly byte[] Version = { 2, 2, 1, 0, 0, 3 };

        [Fact]
        public void ReadFlashAndChecksumARegion()
        {
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                // Sets the limit to 64 first; readFlash must still return all 140 bytes.
                Assert.True(dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(64).IS_OK);
                byte[] flash = dev.readFlash(4, 140).ToArray();

                Assert.Equal(140, flash.Length);
                // The device's CRCs over the same 140 bytes at offset 4 must match the host's. The
                // CRC32 starts from 0xFFFFFFFF.
                Assert.Equal(Crc16.ComputeCRC16(flash), dev.common_flash_get_crc16(4, 140));
                Assert.Equal(Crc32.crc32_mpeg2(flash, 0xFFFFFFFF), dev.common_flash_get_crc32(4, 140));
                // The published check values of CRC-16/CCITT-FALSE and CRC-32/MPEG-2.
                byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
                Assert.Equal(0x29B1, Crc16.ComputeCRC16(check));
                Assert.Equal(0x0376E6E7u, Crc32.crc32_mpeg2(check, 0xFFFFFFFF));
                Assert.NotNull(new FileSystemTable(flash, mmi_db.dao.C_PROJECT.project_id_279c).getFileElement(FileSystemTable.ImageName.MCU_CODE));
            }
        }

        /// <summary>
        /// Chip 327 builds its table from 32 index replies, where an empty slot answers with a
        /// failure status; the others read the 140-byte table at once.
        /// </summary>
        [Theory]
        [InlineData(Device.Chip327, 32)]
        [InlineData(Device.Chip279, 0)]
        public void FileSystemTableIsReadThroughTheChipsPath(uint chip, int indexCommands)
        {
            using (Device device = new Device(chip))
            using (Proxy proxy = new Proxy(device.Port, f => { if (f[2] == 0x06 && f[6] == 0x49) indexCommands--; return f; }))
            {
                FileSystemTable table = device.Connect(proxy.Port).send_OTA_CMD_GET_FILESYSTEM_TABLE();

                Assert.Equal(0, indexCommands);
                FileSystemTable.FileElement mcu = table.getFileElement(FileSystemTable.ImageName.MCU_CODE);
                Assert.True(mcu.is_code);
                // The MCU_CODE slot is 0x20000 bytes. Name 12 is not in the table, so its lookup
                // gives null.
                Assert.Equal(0x20000u, mcu.size);
                Assert.False(table.getFileElement(FileSystemTable.ImageName.AUDIO_DATA).is_code);
                Assert.Null(table.getFileElement((FileSystemTable.ImageName)12));
            }
        }

        [Fact]
        public void DataThatIsNotATableIsRefused()
        {
            byte[] table = new byte[140];
            // A zeroed 140-byte buffer fails the table check under either project id, with the
            // same message.
            Assert.Equal(CommErrorMsg.msg_not_FileSystemTable, Assert.Throws<Exception>(() => new FileSystemTable(table, mmi_db.dao.C_PROJECT.project_id_279c)).Message);
            Assert.Equal(CommErrorMsg.msg_not_FileSystemTable, Assert.Throws<Exception>(() => new FileSystemTable(table, mmi_db.dao.C_PROJECT.project_id_327)).Message);
        }

        /// <summary>
        /// 279 checks the load region with CRC32 and sends blocks pipelined; 267 checks it with
        /// CRC16.
        /// </summary>
        [Theory]
        [InlineData(Device.Chip279)]
        [InlineData(Device.Chip267)]
        public void WriteFirmwareOverOtaAndReadItsVersions(uint chip)
        {
            ReadImageFile rif = new ReadImageFile(Images.Full(false, Version, 0x01000007), true);
            using (Device device = new Device(chip))
            {
                DeviceObj dev = device.Connect();
                // Empty strings before the write show that the device starts with no versions.
                Assert.Equal("", dev.readImageVersion(ImageSignature.MCU_Code));
                Assert.Equal("", dev.readCustomer_Defined_Version(ImageSignature.MCU_Code));

                dev.writeFlashOTA2(rif.getImageList(false));

                // LoadedCount tracks what the link loaded: 1640 after this write, and 0 when a
                // write is refused.
                Assert.Equal(1640, dev.LoadedCount);
                Assert.Equal("2.2.1.0.0.3", dev.readImageVersion(ImageSignature.MCU_Code));
                Assert.Equal("1.0.0.7", dev.readCustomer_Defined_Version(ImageSignature.MCU_Code));
                Assert.Equal("1.1", dev.readImageVersion(ImageSignature.getImageSignature(FileSystemTable.ImageName.CUST_DEFAULT)));
            }
        }

        [Fact]
        public void AnImageLargerThanItsSlotIsRefusedBeforeAnythingIsSent()
        {
            // A DSP_CODE image declared at 0x20001 bytes fails its slot's size check before any
            // frame is sent, as LoadedCount 0 shows.
            List<ReadImageFile.ImageInfo> list = new ReadImageFile(Images.Code(FileSystemTable.ImageName.DSP_CODE, Version, 1, 0x20001).ToArray(), true).getImageList(false);
            using (Device device = new Device())
            {
                DeviceObj dev = device.Connect();
                Assert.Equal("Image [DSP_CODE] size exceed FileSystemTable allocated", Assert.Throws<Exception>(() => dev.writeFlashOTA2(list)).Message);
                Assert.Equal(0, dev.LoadedCount);
            }
        }

        [Fact]
        public void AbortStopsTheWriteAtTheNextFrame()
        {
            ReadImageFile rif = new ReadImageFile(Images.Full(false, Version, 1), true);
            bool aborted = false;
            using (Device device = new Device())
            using (Proxy proxy = new Proxy(device.Port, f =>
            {
                // The first sent frame with bytes 0x06 and 0x37 calls the static DeviceObj.abort
                // from the relay's thread, and only once.
                if (!aborted && f[2] == 0x06 && f[6] == 0x37)
                {
                    aborted = true;
                    DeviceObj.abort();
                }
                return f;
            }))
            {
                DeviceObj dev = device.Connect(proxy.Port);
                Assert.Throws<AW_Abort_Exception>(() => dev.writeFlashOTA2(rif.getImageList(false)));
                // The link still answers after an abort.
                Assert.Equal(Device.Chip279, dev.getChipID());
            }
        }

        [Fact]
        public void CorruptedLoadIsRetriedOnceThenRefused()
        {
            ReadImageFile rif = new ReadImageFile(Images.Full(false, Version, 1), true);
            int loads = 0;
            // While loads stays at or below this value, byte 7 of every sent frame with bytes 0x06
            // and 0x37 is flipped; int.MaxValue corrupts them all.
            int corruptedLoads = int.MaxValue;
            using (Device device = new Device())
            using (Proxy proxy = new Proxy(device.Port, f =>
            {
                if (f[2] == 0x06 && f[6] == 0x36) loads++;
                if (f[2] == 0x06 && f[6] == 0x37 && loads <= corruptedLoads) f[7] ^= 0xFF;
                return f;
            }))
            {
                DeviceObj dev = device.Connect(proxy.Port);
                Assert.Equal("CRC32 Error", Assert.Throws<Exception>(() => dev.writeFlashOTA2(rif.getImageList(false))).Message);
                // Two loads are counted: the first try and one retry, both corrupted, then CRC32
                // Error. CUST_DEFAULT was never applied.
                Assert.Equal(2, loads);
                Assert.Equal("", dev.readImageVersion(ImageSignature.getImageSignature(FileSystemTable.ImageName.CUST_DEFAULT)));

                // A load-only write whose first try is damaged is retried as it was: loaded, not applied.
                corruptedLoads = 3;
                dev.writeFlashOTA2(rif.getImageInfo(FileSystemTable.ImageName.MCU_CODE).data.ToList(), false);
                // Trace: loads was 2, so the third load is corrupted (3 ≤ 3) and its retry, the
                // fourth, passes.
                Assert.Equal(4, loads);
                Assert.Equal("", dev.readImageVersion(ImageSignature.MCU_Code));
            }
        }

        /// <summary>
        /// A lost LOAD_MORE acknowledgement is not fatal: the device's CRC32 of the load region
        /// decides.
        /// </summary>
        [Fact]
        public void LostPipelinedAcknowledgementIsSettledByTheRegionCrc()
        {
            ReadImageFile rif = new ReadImageFile(Images.Full(false, Version, 1, 600), true);
            List<byte> loadMoreSeqs = new List<byte>();
            bool dropped = false;
            int crc32Requests = 0;
            using (Device device = new Device())
            using (Proxy proxy = new Proxy(device.Port,
                f =>
                {
                    if (f[2] == 0x06 && f[6] == 0x3D) crc32Requests++;
                    // Records byte 3 of each sent frame with byte 6 at 0x37. It is locked because
                    // the reply callback reads the list from another thread.
                    if (f[2] == 0x06 && f[6] == 0x37) lock (loadMoreSeqs) loadMoreSeqs.Add(f[3]);
                    return f;
                },
                f =>
                {
                    lock (loadMoreSeqs)
                    {
                        // Drops, by returning null, the first reply with byte 2 at 0x01 and byte
                        // 10 at 0x06 whose byte 11 equals byte 3 of the third recorded frame.
                        if (!dropped && f[2] == 0x01 && f[10] == 0x06 && loadMoreSeqs.Count >= 3 && f[11] == loadMoreSeqs[2])
                        {
                            dropped = true;
                            return null;
                        }
                    }
                    return f;
                }))
            {
                DeviceObj dev = device.Connect(proxy.Port);
                dev.writeFlashOTA2(rif.getImageList(false));
                Assert.True(dropped);
                // Exactly three frames with byte 6 at 0x3D were sent, and the write still finished
                // with the image applied.
                Assert.Equal(3, crc32Requests);
                Assert.Equal("2.2.1.0.0.3", dev.readImageVersion(ImageSignature.MCU_Code));
            }
        }

        /// <summary>
        /// A reply that the reader matches between the waiter's first IS_OK check and its lock is
        /// not waited for.
        /// </summary>
        [Fact]
        public void ReplyMatchedBeforeTheWaitIsNotWaitedFor()
        {
            ResReadInfo rri = new ResReadInfo();
            bool ok = false;
            Thread waiter = new Thread(() => ok = rri.isOTACmdOK(5000));
            // Holding rri's lock before the waiter starts means its first IS_OK check fails and it
            // then blocks on the lock; the 200 ms sleep gives it time to get there.
            lock (rri)
            {
                waiter.Start();
                Thread.Sleep(200);
                rri.result = new byte[13];
                rri.IS_OK = true;
                // This pulse reaches no waiter. The waiter must recheck IS_OK once it gets the
                // lock, or it would sit out its 5000 ms and miss the 2500 ms join.
                Monitor.Pulse(rri);
            }
            Assert.True(waiter.Join(2500));
            Assert.True(ok);
        }
    }
}
