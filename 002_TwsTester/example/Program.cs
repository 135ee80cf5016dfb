/*
 * Command-line example that connects twice over SPP. A DeviceObj reads only the chip id. An
 * AW_WIN_SPP session then prints the side and MCU_CODE versions and, when an image path is given,
 * runs update_ex on a worker thread while the main thread polls progress. Exit code 2 means bad
 * usage and 1 a failed open or update.
 */
using System;
using System.Threading;
using TwsTester;
using VELROVIO;

namespace TwsTester.Example
{
    /// <summary>
    /// Opens a headset over Bluetooth SPP, prints its chip id, side and versions, and with an
    /// image file updates it, printing the progress and the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TwsTester.Example <bd address> [image file]");
                return 2;
            }
            string address = args[0];

            DeviceObj dev = new DeviceObj();
            dev.openSPP2(address);
            Console.WriteLine("chip id: 0x" + dev.getChipID().ToString("X8"));
            // Closed before AW_WIN_SPP opens the same address, so the two objects never hold it at
            // once.
            dev.close();

            AW_WIN_SPP spp = new AW_WIN_SPP();
            int opened = spp.open_ex(address);
            if (opened != 0)
            {
                Console.Error.WriteLine("open_ex(" + address + ") = " + opened);
                return 1;
            }
            Console.WriteLine("side: " + spp.AW_SPP_GET_GRS_STATUS());
            Console.WriteLine("MCU_CODE version: " + spp.AW_GET_VERSION("MCU_CODE") + ", customer version: " + spp.AW_GET_CUST_VERSION("MCU_CODE"));

            int result = 0;
            if (args.Length > 1)
            {
                Console.WriteLine(spp.setAWHeadsetImage1(args[1]));
                // update_ex blocks, so it runs here while the loop below polls; an exception is
                // printed and turned into -1.
                Thread update = new Thread(() =>
                {
                    try
                    {
                        result = spp.update_ex();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        result = -1;
                    }
                });
                update.Start();
                // Starts at -1 so the first reading, even 0%, is printed; after that a value is
                // printed only when it changes, sampled every 20 ms.
                int shown = -1;
                while (update.IsAlive)
                {
                    Thread.Sleep(20);
                    int progress = spp.getProgress();
                    if (progress != shown)
                    {
                        Console.WriteLine("progress: " + progress + "%");
                        shown = progress;
                    }
                }
                Console.WriteLine("update_ex = " + result + ", " + spp.Headset_old_version + " -> " + spp.Headset_new_version);
                Console.WriteLine("side: " + spp.AW_SPP_GET_GRS_STATUS());
                Console.WriteLine("MCU_CODE version: " + spp.AW_GET_VERSION("MCU_CODE") + ", customer version: " + spp.AW_GET_CUST_VERSION("MCU_CODE"));
            }
            spp.close();
            // Returns 0 when no image was given or update_ex returned 0.
            return result == 0 ? 0 : 1;
        }
    }
}
