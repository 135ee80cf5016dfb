using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI
{
    /// <summary>
    /// The bootstrapper application's shared state: what the engine asked for, set when the engine
    /// creates the bootstrapper, and the UI thread and main window, set when it runs.
    /// </summary>
    public static class InstallerApp
    {
        internal static Action closeMainWindow;

        public static InstallerBootstrapper Bootstrapper { get; internal set; }

        public static LaunchAction RequestedAction { get; internal set; }

        public static Display DisplayUiLevel { get; internal set; }

        public static Version WixBundleVersion { get; internal set; }

        public static Dispatcher UiThreadDispatcher { get; internal set; }

        public static IntPtr MainWindowHandle { get; internal set; }

        /// <summary>This installer is built for x86/x64; an ARM64 machine needs its own installer.</summary>
        public static bool IsArchCompatible()
        {
            return RuntimeInformation.OSArchitecture != Architecture.Arm64;
        }

        public static void CloseMainWindow()
        {
            UiThreadDispatcher.Invoke(() => closeMainWindow?.Invoke());
        }
    }
}
