using System;
using System.Windows.Interop;
using System.Windows.Threading;
using InstallerUI.ViewModels;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI
{
    /// <summary>The bootstrapper application that the installer engine creates and runs.</summary>
    public class InstallerBootstrapper : BootstrapperApplication
    {
        public InstallerBootstrapper(IEngine engine, LaunchAction requestedAction, Display display, Version bundleVersion)
            : base(engine)
        {
            InstallerApp.Bootstrapper = this;
            InstallerApp.RequestedAction = requestedAction;
            InstallerApp.DisplayUiLevel = display;
            InstallerApp.WixBundleVersion = bundleVersion;
        }

        public void Plan(LaunchAction action)
        {
            Engine.Plan(action);
        }

        /// <summary>
        /// Runs the UI thread: the main window bound to its view model (shown unless the run is
        /// silent), then detection; returns when the dispatcher shuts down.
        /// </summary>
        protected override void Run()
        {
            InstallerApp.UiThreadDispatcher = Dispatcher.CurrentDispatcher;
            var window = new MainWindow(new MainWindowViewModel());
            InstallerApp.MainWindowHandle = new WindowInteropHelper(window).EnsureHandle();
            InstallerApp.closeMainWindow = window.Close;
            window.Closed += (sender, e) => InstallerApp.UiThreadDispatcher.InvokeShutdown();
            if (InstallerApp.DisplayUiLevel == Display.Full || InstallerApp.DisplayUiLevel == Display.Passive)
            {
                window.Show();
            }
            Engine.Detect();
            Dispatcher.Run();
        }
    }
}
