/*
 * Relays bytes between a DeviceObj and a Device through a loopback port of its own. This lets a
 * test change or drop single frames in either direction. A background thread accepts one host
 * connection and opens one connection to the device. It then runs a pump per direction, each with
 * its own rule for how long a frame is. Both sockets are kept in _clients so that Dispose can
 * close them and end the pumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TwsTester.Tests
{
    /// <summary>
    /// Sits on the link between DeviceObj and the device and hands each whole frame to a filter,
    /// which passes it on, changes it, or drops it (null).
    /// </summary>
    public sealed class Proxy : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Guarded by a lock, because the accept thread adds to this list while Dispose may be
        /// closing the sockets in it.
        /// </summary>
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Proxy(int devicePort, Func<byte[], byte[]> toDevice = null, Func<byte[], byte[]> toHost = null)
        {
            _listener.Start();
            new Thread(() =>
            {
                TcpClient host = _listener.AcceptTcpClient();
                TcpClient device = new TcpClient("127.0.0.1", devicePort);
                lock (_clients)
                {
                    _clients.Add(host);
                    _clients.Add(device);
                }
                // Host-to-device frames have a 5-byte header whose byte 4 is the length. When byte
                // 2 is 0x06, the header is 6 bytes with a little-endian 16-bit length in bytes 4
                // and 5, so 0x10 and 0x01 there give 6 + 272 = 278. A return of -1 means more
                // bytes are needed.
                new Thread(() => pump(host, device, toDevice, f => f.Count < 6 ? (f.Count == 5 && f[2] != 0x06 ? 5 + f[4] : -1) : f[2] == 0x06 ? 6 + (f[4] | f[5] << 8) : 5 + f[4])) { IsBackground = true }.Start();
                // Device-to-host frames have a 10-byte header with a little-endian length in bytes
                // 8 and 9, so 4 and 0 give 14.
                pump(device, host, toHost, f => f.Count < 10 ? -1 : 10 + (f[8] | f[9] << 8));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Cuts whole frames off the front of the buffer and passes each one through the filter
        /// before writing it on; a filter result of null drops the frame. The pump ends when the
        /// source reaches end of stream or when either socket throws, which is how Dispose stops
        /// it.
        /// </summary>
        private static void pump(TcpClient from, TcpClient to, Func<byte[], byte[]> filter, Func<List<byte>, int> frameLength)
        {
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int n;
                while ((n = from.GetStream().Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    int length;
                    // A frame is cut only once its full length is known and buffered; several
                    // frames that arrive in one read are all sent before the next read.
                    while ((length = frameLength(buf)) > 0 && buf.Count >= length)
                    {
                        byte[] frame = buf.Take(length).ToArray();
                        buf.RemoveRange(0, frame.Length);
                        frame = filter == null ? frame : filter(frame);
                        if (frame != null)
                        {
                            to.GetStream().Write(frame, 0, frame.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
            }
        }
    }
}
