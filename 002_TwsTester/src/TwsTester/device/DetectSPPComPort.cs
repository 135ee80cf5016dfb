using System;

namespace TwsTester.device
{
    /// <summary>
    /// Finds the serial port of a headset: each port in turn is opened at the baud rate and asked
    /// to enter OTA mode, as AW_WIN_SPP.open(com) does; the first that answers is the one.
    /// </summary>
    public class DetectSPPComPort
    {
        public DetectSPPComPort(string[] ports, int baudrate)
        {
            foreach (string port in ports)
            {
                DeviceObj dev = new DeviceObj();
                try
                {
                    dev.openSPP(port, baudrate, false);
                    if (dev.send_OTA_MODE(true))
                    {
                        SPPComPort = port;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogBinMsg.getLog().log("DetectSPPComPort " + port + " : " + ex.Message);
                }
                finally
                {
                    dev.close(false);
                }
            }
        }

        /// <summary>
        /// Null when no port answered.
        /// </summary>
        public string SPPComPort { get; private set; }
    }
}
