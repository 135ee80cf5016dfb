// Stand-in for the earbud device (a pair of wireless earbuds and their firmware), which this
// machine does not have. It listens on a loopback TCP port and answers the frames that
// TwsTester's DeviceObj sends, from the small in-memory device in Earbud.cs.
//
//   EarbudDevice <port> [--chip <hex chip id>] [--bdaddr 11:22:33:44:55:66] [--side left|right] [--standalone]
//
// Port 0 takes a free port. The line "listening on 127.0.0.1:<port>" tells which. Clients are
// served one at a time; the device keeps its state from one connection to the next.
using System;
using System.Net;
using System.Net.Sockets;

namespace EarbudDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: EarbudDevice <port> [--chip <hex chip id>] [--bdaddr 11:22:33:44:55:66] [--side left|right] [--standalone]");
                return 2;
            }
            uint chipId = 0x02791111;
            string bdaddr = "11:22:33:44:55:66";
            bool right = false;
            bool standalone = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--chip": chipId = Convert.ToUInt32(args[++i], 16); break;
                    case "--bdaddr": bdaddr = args[++i]; break;
                    case "--side": right = args[++i] == "right"; break;
                    case "--standalone": standalone = true; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Earbud earbud = new Earbud(chipId, bdaddr, right, standalone);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.NoDelay = true;
                    earbud.Serve(client.GetStream());
                }
            }
        }
    }
}
