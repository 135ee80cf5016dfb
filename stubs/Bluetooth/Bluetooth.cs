// Stand-in for the Bluetooth stack (RFCOMM serial-port profile) that TwsTester uses: this machine
// has no radio. The paired devices come from the environment variable BTH_PAIRED_DEVICES, a list
// of address=host:port entries separated by ';' (for example
// "11:22:33:44:55:66=127.0.0.1:7001"); connecting to a device opens a TCP connection to the
// host and port that play it, such as the earbud device stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace TwsTester.util.bth
{
    public class BluetoothAddress
    {
        private readonly ulong _value;

        /// <summary>
        /// "11:22:33:44:55:66" or "112233445566", most significant byte first.
        /// </summary>
        public BluetoothAddress(string text)
        {
            string digits = text.Replace(":", "").Replace("-", "");
            if (digits.Length != 12)
            {
                throw new FormatException("bluetooth_address_error : " + text);
            }
            _value = Convert.ToUInt64(digits, 16);
        }

        /// <summary>
        /// 12 upper-case hex digits, most significant first.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString("X12");
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }

    public static class BluetoothService
    {
        /// <summary>
        /// The serial-port profile (UUID 0x1101).
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string host, int port)
        {
            DeviceAddress = address;
            Host = host;
            Port = port;
        }

        public BluetoothAddress DeviceAddress { get; }

        internal string Host { get; }

        internal int Port { get; }

        /// <summary>
        /// Whether the device answers now.
        /// </summary>
        public bool Connected
        {
            get
            {
                using (TcpClient probe = new TcpClient())
                {
                    return probe.ConnectAsync(Host, Port).Wait(1000) && probe.Connected;
                }
            }
        }
    }

    public class BluetoothClient
    {
        private TcpClient _client;

        public static BluetoothDeviceInfo[] GetPairedDevices()
        {
            string setting = Environment.GetEnvironmentVariable("BTH_PAIRED_DEVICES") ?? "";
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=');
                int colon = pair[1].LastIndexOf(':');
                devices.Add(new BluetoothDeviceInfo(new BluetoothAddress(pair[0].Trim()), pair[1].Substring(0, colon).Trim(), int.Parse(pair[1].Substring(colon + 1))));
            }
            return devices.ToArray();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            if (service != BluetoothService.SerialPort)
            {
                throw new SocketException((int)SocketError.ProtocolNotSupported);
            }
            BluetoothDeviceInfo device = GetPairedDevices().FirstOrDefault(d => d.DeviceAddress.Equals(address));
            if (device == null)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            _client = new TcpClient(device.Host, device.Port);
        }

        public NetworkStream GetStream()
        {
            return _client.GetStream();
        }

        public void Close()
        {
            _client?.Close();
            _client = null;
        }
    }
}
