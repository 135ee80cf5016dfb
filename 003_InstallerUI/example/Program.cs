using System;
using InstallerUI;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.Example
{
    /// <summary>
    /// Does the installer engine's part and no more: creates the stand-in engine and the
    /// bootstrapper with the launch action, UI level and bundle version given, and starts it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: InstallerUI.Example.exe <Install|Uninstall> <Full|Passive|None> <bundle version>");
                return 2;
            }
            LaunchAction action = (LaunchAction)Enum.Parse(typeof(LaunchAction), args[0], true);
            Display display = (Display)Enum.Parse(typeof(Display), args[1], true);
            var bootstrapper = new InstallerBootstrapper(new LoggingEngine(), action, display, new Version(args[2]));
            ManagedBootstrapperApplication.Run(bootstrapper);
            return 0;
        }
    }
}
