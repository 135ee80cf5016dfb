/*
 * Opens a HID link to a device of the given vendor and product IDs with vendor type RTK, using the
 * HID object and device from the base class. It switches the shared device into HID mode and
 * subscribes it to scan results. It then probes it with the read-max-length command.
 * T_GAP_INQUIRY_RESULT_INFO parses one fixed-layout inquiry record from raw bytes.
 */
using System;
using System.Text;
using TwsTester;
using TwsTester.hid;

namespace ZENLEVIO
{
    public class AW_HID_RTK : AW_HID_OTA
    {
        public void open(ushort vid, ushort pid)
        {
            _hid.connect(vid, pid, HID.VendorType.RTK, null);
            _dev.enableHIDMode(_hid);
            // Removing the handler before adding it keeps repeated open calls from stacking
            // duplicate subscriptions. Removing a handler that is not subscribed does nothing.
            _dev.onHIDScanResult -= new DeviceObj.HIDScanResultHandler(_dev_onHIDScanResult);
            _dev.onHIDScanResult += new DeviceObj.HIDScanResultHandler(_dev_onHIDScanResult);


            int retry_count = 1000;


            {
                // Tries twice with 240 and 1000; only two failures in a row throw "No Response".
                var res1 = _dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240, retry_count);
                if (!res1.IS_OK)
                {
                    var res2 = _dev.send_OTA_CMD_IOCTL_READ_MAX_LEN(240, retry_count);
                    if (!res2.IS_OK)
                        throw new Exception("No Response");
                }
            }


        }
    }


    public class T_GAP_INQUIRY_RESULT_INFO
    {
        public byte[] bd_addr = new byte[6];
        public UInt32 cod;
        public sbyte rssi;
        public byte[] name = new byte[40];

        /// <summary>
        /// The layout is 1 header byte 0xF0, 6 address bytes, 2 skipped bytes, a little-endian
        /// 4-byte cod, 1 signed rssi byte and 40 name bytes, 54 in all. Any other header returns
        /// null. Data too short for cod or rssi throws EndOfStreamException.
        /// </summary>
        public static T_GAP_INQUIRY_RESULT_INFO read(byte[] data)
        {

            T_GAP_INQUIRY_RESULT_INFO r = new T_GAP_INQUIRY_RESULT_INFO();
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data)))
            {

                byte header = reader.ReadByte();
                if (header != 0xF0)
                    return null;

                r.bd_addr = reader.ReadBytes(6);
                reader.ReadBytes(2);
                r.cod = reader.ReadUInt32();
                r.rssi = reader.ReadSByte();
                r.name = reader.ReadBytes(40);
            }

            return r;
        }


        /// <summary>
        /// The name is left out and a trailing comma remains, for example
        /// "bd_addr=01-02-03-04-05-06,cod=0x1F00,rssi=-60,".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("bd_addr=" + BitConverter.ToString(this.bd_addr)).Append(",");
            sb.Append("cod=0x" + this.cod.ToString("X")).Append(",");
            sb.Append("rssi=" + this.rssi.ToString()).Append(",");

            return sb.ToString();
        }
    }

}
