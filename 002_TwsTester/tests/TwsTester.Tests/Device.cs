/*
 * Each Device runs EarbudDevice.exe under mono as a child process, learns its TCP port from the
 * first line it prints, and hands out DeviceObj links to it. Dispose closes every registered link,
 * then kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using TwsTester;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwsTester.Tests
{
    /// <summary>
    /// The earbud device stand-in, started as its own process on a free loopback port.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public const uint Chip279 = 0x02791111;
        public const uint Chip281 = 0x02810000;
        public const uint Chip327 = 0x03270000;
        public const uint Chip267 = 0x02671111;

        private readonly Process _process;
        private readonly List<DeviceObj> _links = new List<DeviceObj>();
        public readonly int Port;

        public Device(uint chipId = Chip279, string options = "")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EarbudDevice.exe");
            // The chip id goes in as eight hex digits, for example Chip279 as 02791111; extra
            // options are appended as one string.
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0 --chip " + chipId.ToString("X8") + " " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line = _process.StandardOutput.ReadLine();
            // Blocks until the process prints. The port is the text after the last ':' in that
            // line.
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// A DeviceObj joined to the device through enableNetworkStreamMode; closed on Dispose.
        /// </summary>
        public DeviceObj Connect(int port = 0)
        {
            DeviceObj dev = Closed(new DeviceObj());
            // Port 0 means the device's own port; tests pass a Proxy's port to sit in between.
            dev.enableNetworkStreamMode(new TcpClient("127.0.0.1", port == 0 ? Port : port).GetStream());
            return dev;
        }

        /// <summary>
        /// Closes dev on Dispose.
        /// </summary>
        public DeviceObj Closed(DeviceObj dev)
        {
            _links.Add(dev);
            return dev;
        }

        public void Dispose()
        {
            _links.ForEach(dev => dev.close());
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
