/*
 * Picks the installer's starting screen from the registry, the requested launch action and the
 * bundle version, then runs a state machine that the view drives through one command. The
 * constructor fixes installIntent once and sets a first InstallState. ProcessCommandClick moves
 * between waiting states and calls StartProgress, which either re-runs engine detection or hands
 * planning to a single ProgressModel. The engine's DetectComplete restarts progress for passive or
 * silent runs and for retries, and the apply result comes back through OnApplyComplete.
 * CompleteOperation then rereads the registry version and settles the state in Succeed or Fail.
 */
using InstallerUI.Enums;
using InstallerUI.Localizations;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using System.Diagnostics;
using WixToolset.BootstrapperApplicationApi;
using InstallerUI.Helpers;

namespace InstallerUI.ViewModels
{
    public class MainWindowViewModel : Bindable
    {
        #region Fields

        private Version versionInstalled;

        private readonly InstallIntent installIntent;

        private InstallState installState;

        private static Brush linkColor;

        private ProgressModel progressModel;
        #endregion

        #region Constructors

        public MainWindowViewModel()
        {
            // Checks both registry views, so a copy of the other bitness still counts as installed
            // when the intent is chosen. When nothing usable is found, the result is 0.0.0.0.
            versionInstalled = DetectAnyInstalledGarlanixTune();

            // The order of these tests matters: an explicit uninstall request wins even on an
            // incompatible architecture, and the version comparison is reached only on a
            // compatible machine.
            if (InstallerApp.RequestedAction == LaunchAction.Uninstall)
            {
                installIntent = InstallIntent.Uninstall;
            }
            else if (!InstallerApp.IsArchCompatible())
            {
                installIntent = InstallIntent.InvalidArch;
                // The state is set here because the switch below has no InvalidArch case, so it
                // would otherwise keep its default value.
                installState = InstallState.InvalidArch;
            }
            else if (!IsVersionValid(VersionInstalled))
            {
                installIntent = InstallIntent.Install;
            }
            else if (VersionInstalled < InstallerApp.WixBundleVersion)
            {
                installIntent = InstallIntent.Update;
            }
            else
            {
                installIntent = InstallIntent.UpToDate;
            }

            // In passive mode, each intent starts directly in its progressing state.
            // DetectComplete then begins planning without any click. An UpToDate intent maps to
            // Installing here, so a passive run of the same version installs again.
            bool silentMode = InstallerApp.DisplayUiLevel == Display.Passive;
            switch (installIntent)
            {
                case InstallIntent.Install:
                    installState = silentMode ? InstallState.Installing : InstallState.Install;
                    break;
                case InstallIntent.UpToDate:
                    installState = silentMode ? InstallState.Installing : InstallState.UpToDate;
                    break;
                case InstallIntent.Update:
                    installState = silentMode ? InstallState.Updating : InstallState.Update;
                    break;
                case InstallIntent.Uninstall:
                    installState = silentMode ? InstallState.Uninstalling : InstallState.Uninstall;
                    break;
            }

            // Set up attributes exposed to the UI
            ProcessCommand = new RelayCommand<object>(ProcessCommandClick, o =>
                InstallState == InstallState.Install ||
                InstallState == InstallState.Update ||
                InstallState == InstallState.Installed ||
                InstallState == InstallState.Updated ||
                InstallState == InstallState.UpToDate ||
                InstallState == InstallState.Uninstall ||
                InstallState == InstallState.Uninstalled ||
                InstallState == InstallState.InstallFailed ||
                InstallState == InstallState.UninstallFailed ||
                InstallState == InstallState.PrivacyScreen ||
                InstallState == InstallState.InvalidArch);

            // attach to the engine to be notified about planning and detection
            if (InstallerApp.Bootstrapper != null)
            {
                // Handlers are attached only when a bootstrapper exists, so without one no
                // detection callback ever starts progress.
                InstallerApp.Bootstrapper.PlanPackageComplete += this.Bootstrapper_PlanPackageComplete;
                InstallerApp.Bootstrapper.DetectBegin += this.DetectBegin;
                InstallerApp.Bootstrapper.DetectComplete += this.DetectComplete;
            }
        }
        #endregion

        private void Bootstrapper_PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            // Only re-raises the state notification so bindings refresh after each planned
            // package, and the state itself is left unchanged.
            NotifyPropertyChanged(nameof(InstallState));
        }

        #region Attributes

        /// <summary>
        /// The constructor sets this command to be executable only in waiting or finished states.
        /// It is disabled while Installing, Updating or Uninstalling, so the click handler's
        /// default branch cannot be reached through the view.
        /// </summary>
        public ICommand ProcessCommand { get; set; }

        public InstallIntent InstallIntent
        {
            get { return installIntent; }
        }

        public InstallState InstallState
        {
            get { return installState; }
            set
            {
                installState = value;
                // Notifies InProcess and ProcessCommand as well, because both are derived from the
                // state. Every one of these notifications is dropped once StopUIUpdate is set.
                NotifyPropertyChanged(nameof(InProcess));
                NotifyPropertyChanged(nameof(InstallState));
                NotifyPropertyChanged(nameof(ProcessCommand));
            }
        }

        public bool InProcess
        {
            // IsProgressing is the single test used across this class to tell the running states
            // from the waiting ones.
            get { return InstallState.IsProgressing(); }
        }

        public Version VersionInstalled
        {
            get { return versionInstalled; }
            set
            {
                // Also raises InstallState, so bindings that depend on the installed version
                // refresh together with it.
                versionInstalled = value; NotifyPropertyChanged(nameof(InstallState));
                NotifyPropertyChanged(nameof(VersionInstalled));
            }
        }

        public ProgressModel ProgressModel
        {
            get
            {
                return progressModel;
            }
            private set
            {
                progressModel = value;
                NotifyPropertyChanged(nameof(ProgressModel));
            }
        }

        /// <summary>
        /// Once true, the NotifyPropertyChanged override drops every notification. Succeed sets it
        /// for installs and updates, and no code here clears it.
        /// </summary>
        public bool StopUIUpdate
        {
            get; set;
        }

        /// <summary>
        /// This property allows all controls databound to any LocalizableStrings
        /// attributes to update when the overriding UI culture changes.
        /// </summary>
        public CultureInfo OverridingUICulture
        {
            get { return LocalizableStrings.Culture; }
            set
            {
                // Sets both the resource culture and the thread's UI culture, so bound localized
                // strings and newly formatted text use the same language.
                LocalizableStrings.Culture = value;
                // update thread culture
                CultureInfo.CurrentUICulture = value;
            }
        }
        #endregion

        #region Event handlers
        private void ProcessCommandClick(object param)
        {
            WixLogger.Trace(string.Format("ProcessCommandClick(InstallState: {0})...", InstallState));

            switch (InstallState)
            {
                // The first click only shows the privacy screen, and installation starts on the
                // next click.
                case InstallState.Install:
                    InstallState = InstallState.PrivacyScreen;
                    break;

                case InstallState.PrivacyScreen:
                    // A bool parameter sets the engine variable to "0" when true and "1" when
                    // false. Any other parameter leaves the variable untouched, and the install
                    // still starts.
                    if (param is bool enableTelemetry)
                    {
                        InstallerApp.Bootstrapper?.Engine?.SetVariableString("UserDisableAnalytics", enableTelemetry ? "0" : "1", false);
                    }
                    // StartProgress maps PrivacyScreen to Installing.
                    StartProgress();
                    break;

                case InstallState.Update:
                case InstallState.Uninstall:
                case InstallState.InstallFailed:
                case InstallState.UninstallFailed:
                    StartProgress();
                    break;

                // Finished, up-to-date and wrong-architecture screens only close the window, and
                // nothing more is planned.
                case InstallState.Installed:
                case InstallState.Updated:
                    WixLogger.Trace("Postponing View.Close()");
                    InstallerApp.CloseMainWindow();
                    break;

                case InstallState.UpToDate:
                    WixLogger.Trace("Postponing View.Close()");
                    InstallerApp.CloseMainWindow();
                    break;

                case InstallState.InvalidArch:
                    WixLogger.Trace("Postponing View.Close()");
                    InstallerApp.CloseMainWindow();
                    break;

                // The window is asked to close first, and the reboot follows only when the view
                // passes true.
                case InstallState.Uninstalled:
                    WixLogger.Trace("Postponing View.Close()");
                    InstallerApp.CloseMainWindow();
                    // Check for reboot
                    if (param is bool reboot && reboot)
                    {
                        NativeMethods.Reboot();
                    }
                    break;

                // Progressing states land here. The command cannot fire in those states, so only a
                // direct call reaches this throw.
                default: throw new ArgumentException("Invalid call.", nameof(InstallState));
            }
        }

        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            WixLogger.Trace(string.Format("DetectBegin(Installed: {0})", e.RegistrationType));
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            WixLogger.Trace(string.Format("DetectComplete(Display={0}, State={1})", InstallerApp.DisplayUiLevel, InstallState));

            // Passive runs start regardless of detection status, while the final branch for other
            // display levels starts only when detection reported a non-negative status.
            if (InstallerApp.DisplayUiLevel == Display.Passive)
            {
                // Passive mode is executed immediately
                StartProgress();
            }
            else if (InstallerApp.DisplayUiLevel == Display.Full)
            {
                // Re-queries every command's CanExecute on the UI thread, because this event may
                // arrive on another thread.
                InstallerApp.UiThreadDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);

                // A progressing state here means a failed-state retry in StartProgress set it and
                // re-ran detection, so planning continues now.
                if (InstallState.IsProgressing())
                {
                    StartProgress();
                }
            }
            else
            {
                if (e.Status >= 0)
                {
                    // Other modes start as soon as the detection succeeded
                    StartProgress();
                }
            }
        }

        internal void CompleteOperation()
        {
            // Guards against a second completion once the state has already moved to a finished or
            // failed one.
            if (!InstallState.IsProgressing())
                return;

            // Only the view of this process's bitness is read, unlike the startup detection. A
            // missing entry sets VersionInstalled to 0.0.0.0.
            ReadGarlanixTuneVersionOfTheSameBitness();
            WixLogger.Trace($"[CompleteOperation()] Version installed:{VersionInstalled.ToString()}; InstallerBA verison: {InstallerApp.WixBundleVersion.ToString()}");

            if ((InstallState != InstallState.Uninstalling && VersionInstalled == InstallerApp.WixBundleVersion) ||
                (InstallState == InstallState.Uninstalling && VersionInstalled != InstallerApp.WixBundleVersion))
            {
                WixLogger.Trace($"[CompleteOperation()] Succeed");
                Succeed();
            }
            else
            {
                WixLogger.Trace($"[CompleteOperation()] Fail");
                Fail();
            }
        }
        private static Brush LinkColor
        {
            get
            {
                // The brush is cached in a static field after the first successful lookup. If the
                // key is missing, it stays null, every later call builds a new Styles dictionary
                // again, and the links get a null foreground.
                if (linkColor == null)
                {
                    ResourceDictionary rd = new Styles();
                    if (rd.Contains("LinkColor.Brush"))
                    {
                        linkColor = rd["LinkColor.Brush"] as Brush;
                    }
                }
                return linkColor;
            }
        }
        /// <summary>
        /// The text must be valid XAML inline content; for example, a literal "&amp;" must be
        /// written as "&amp;amp;". Only direct Hyperlink children of the span receive the command
        /// and brush, while links nested inside other inlines keep their defaults.
        /// </summary>
        private static Span MakeSpanWithHyperlink(string formattedText, ICommand linkCommand, Brush linkForeground)
        {
            // Create a span consisted of only the hyperlink to be shown beyond the radio button.
            string appendText = "<Span>" + formattedText + "</Span>";
            var buffer = new MemoryStream(Encoding.UTF8.GetBytes(appendText));
            ParserContext context = new ParserContext();
            // Maps the empty prefix to the WPF presentation namespace, so unprefixed elements such
            // as Hyperlink inside the text resolve during parsing.
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            Span span = XamlReader.Load(buffer, context) as Span;
            foreach (Inline inline in span.Inlines)
            {
                if (inline is Hyperlink link)
                {
                    link.Command = linkCommand;
                    link.Foreground = linkForeground;
                    link.TextDecorations = null; // No underline at first, until mouse over it.
                }
            }
            return span;
        }

        public static Span LicenseSpan
        {
            get
            {
                // Each read builds a new span and a new command, so every binding gets its own
                // instance.
                ICommand linkCommand = new RelayCommand<object>(o =>
                {
                    Process.Start("https://www.vendor.example/legal/eula.html");
                }, o => true);

                return MakeSpanWithHyperlink(LocalizableStrings.LicenseLink, linkCommand, LinkColor);
            }
        }

        public static Span PrivacyPolicySpan
        {
            get
            {
                ICommand linkCommand = new RelayCommand<object>(o =>
                {
                    Process.Start("https://www.vendor.example/legal/product-privacy-policy.html");
                }, o => true);

                return MakeSpanWithHyperlink(LocalizableStrings.PrivacyPolicyLink, linkCommand, LinkColor);
            }
        }

        public static Span SupportSpan
        {
            get
            {
                ICommand linkCommand = new RelayCommand<object>(o =>
                {
                    Process.Start("https://hub.vendor.example/tune");
                }, o => true);

                return MakeSpanWithHyperlink(LocalizableStrings.SupportLink, linkCommand, LinkColor);
            }
        }

        /// <summary>
        /// The link text for this span comes from the architecture description string, which the
        /// view shows with InvalidArchState.
        /// </summary>
        public static Span InvalidArchSpan
        {
            get
            {
                ICommand linkCommand = new RelayCommand<object>(o =>
                {
                    Process.Start("https://software.vendor.example/downloads/tune/GarlanixTuneInstall-arm64.exe");
                }, o => true);

                return MakeSpanWithHyperlink(LocalizableStrings.InvalidArchDescription, linkCommand, LinkColor);
            }
        }

        private static Version ReadVersionFromRegistry(RegistryView registryView)
        {
            const string productRegPath = @"SOFTWARE\Calbelia\GarlanixTune";

            // Both keys are disposed when the block ends. A missing product key leaves regKey
            // null, and the null-conditional reads then yield null.
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            using (RegistryKey regKey = localKey?.OpenSubKey(productRegPath))
            {
                // A product without an InstallFolder value counts as not installed, even when a
                // Version value is present.
                if (string.IsNullOrWhiteSpace(regKey?.GetValue("InstallFolder") as string))
                {
                    return null;
                }
                // The value must be a string that Version.TryParse accepts. Otherwise the method
                // falls through and returns null.
                if (regKey.GetValue("Version") is string versionStr && Version.TryParse(versionStr, out Version verInst))
                {
                    return verInst;
                }
            }

            return null;
        }

        private static bool IsVersionValid(Version version)
        {
            // A null result means the registry had nothing usable, and IsEmpty adds a second test
            // on the parsed value.
            return version != null && !version.IsEmpty();
        }

        /// <summary>
        /// Read product version from the registry. There is a chance, that products of different bitness are installed.
        /// </summary>
        /// <remarks>
        /// This different bitness is not supported in any positive scenario, hence it's not correctly handled.
        /// </remarks>
        private void ReadGarlanixTuneVersionOfTheSameBitness()
        {
            var regView = Environment.Is64BitProcess ?
                                RegistryView.Registry64 :
                                RegistryView.Registry32;

            Version version = ReadVersionFromRegistry(regView);

            if (IsVersionValid(version))
            {
                VersionInstalled = version;
            }
            else
            {
                VersionInstalled = new Version(0, 0, 0, 0);
            }
        }

        private static Version DetectAnyInstalledGarlanixTune()
        {
            // Start with the view of the same bitness
            RegistryView[] checkOrder = Environment.Is64BitProcess ?
                                new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 } :
                                new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 };
            // The process's own bitness is tried first, so when both views hold an entry, that
            // view's version wins.
            foreach (RegistryView regView in checkOrder)
            {
                Version version = ReadVersionFromRegistry(regView);
                if (IsVersionValid(version))
                {
                    return version;
                }
            }
            // Returned instead of null, so VersionInstalled is never null after construction.
            return new Version(0, 0, 0, 0);
        }

        internal void Succeed()
        {
            if (!InstallState.IsProgressing())
                return;

            // StopUIUpdate is set before the state change, so Installed and Updated are never
            // notified to the view, while the window is closed.
            if (InstallState == InstallState.Installing || InstallState == InstallState.Updating)
            {
                // Stop notifying about UI changes to prevent manipulation with Main window's controls from anywhere
                StopUIUpdate = true;
                InstallerApp.UiThreadDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }

            switch (InstallState)
            {
                case InstallState.Installing:
                    InstallState = InstallState.Installed;
                    WixLogger.Trace("[Succeed Install] Closing the installer...");
                    InstallerApp.CloseMainWindow();
                    break;

                case InstallState.Updating:
                    InstallState = InstallState.Updated;
                    WixLogger.Trace("[Succeed Update] Closing the installer...");
                    InstallerApp.CloseMainWindow();
                    break;

                // After uninstalling, the window stays open; the requery enables the command
                // again, since Uninstalled is an executable state.
                case InstallState.Uninstalling:
                    InstallState = InstallState.Uninstalled;
                    WixLogger.Trace("[Succeed Uninstall] Operation completed. Forcing UI update...");
                    InstallerApp.UiThreadDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
                    break;
            }
        }

        internal void Fail()
        {
            if (!InstallState.IsProgressing())
                return;

            // Installing and Updating both map to InstallFailed. StartProgress later uses
            // installIntent to choose whether a retry updates or installs.
            switch (InstallState)
            {
                case InstallState.Installing:
                case InstallState.Updating:
                    InstallState = InstallState.InstallFailed;
                    break;

                case InstallState.Uninstalling:
                    InstallState = InstallState.UninstallFailed;
                    break;
            }

            WixLogger.Trace("[Succeed Uninstall] Operation completed. Forcing UI update...");
            // The requery enables the command, because both failed states are executable, so the
            // user can retry.
            InstallerApp.UiThreadDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
        }

        /// <summary>
        /// Moves a waiting state to its progressing state, then plans. Failed states do not plan
        /// here: they set a progressing state and re-run detection, and DetectComplete starts
        /// planning because the state is then progressing. An up-to-date product or an
        /// incompatible architecture plans nothing.
        /// </summary>
        private void StartProgress()
        {
            switch (InstallState)
            {
                case InstallState.Install:
                case InstallState.PrivacyScreen:
                    InstallState = InstallState.Installing;
                    break;

                case InstallState.Update:
                    InstallState = InstallState.Updating;
                    break;

                case InstallState.Uninstall:
                    InstallState = InstallState.Uninstalling;
                    break;

                // For a retry, the state becomes progressing before detection runs again.
                // DetectComplete then sees a progressing state and calls StartProgress once more,
                // which goes straight to planning.
                case InstallState.InstallFailed:
                    // When a product was installed with '/passive' the UI instructions weren't correctly taken into account.
                    // That's why we need to make some additional actions before an install retry.
                    InstallState = (InstallIntent == InstallIntent.Update) ? InstallState.Updating : InstallState.Installing;
                    // Produce a new detection to update the current UI state (version installed, up to date, etc.)
                    InstallerApp.Bootstrapper.Engine.Detect();
                    return;

                case InstallState.UninstallFailed:
                    // When a product was installed with '/passive' the UI instructions weren't correctly taken into account.
                    // That's why we need to make some additional actions before an uninstall retry.
                    InstallState = InstallState.Uninstalling;
                    InstallerApp.Bootstrapper.Engine.Detect();
                    return;

                // Neither state plans anything. A full or passive run keeps its dispatcher
                // running, so a passive run on an incompatible machine does not stop itself here.
                case InstallState.UpToDate:
                case InstallState.InvalidArch:
                    // A window, if shown, tells why; a silent run stops its dispatcher.
                    if (InstallerApp.DisplayUiLevel != Display.Full && InstallerApp.DisplayUiLevel != Display.Passive)
                    {
                        InstallerApp.UiThreadDispatcher.InvokeShutdown();
                    }
                    return;
            }

            // The model is built once and reused on retries, so OnApplyComplete is subscribed only
            // once. The model keeps the state it was built with; later changes here are not passed
            // to it.
            if (ProgressModel == null)
            {
                ProgressModel = new ProgressModel(InstallState);
                ProgressModel.ApplyCompleteBroadcast += OnApplyComplete;
            }
            // Progressing states reach this point directly, because no case matches them; this
            // happens in passive runs and after a retry's detection.
            ProgressModel.StartPlan();
        }

        /// <summary>
        /// Receives both apply results and plan failures from the model. Success is checked against
        /// the registry first, while failure goes straight to Fail.
        /// </summary>
        private void OnApplyComplete(bool succeed)
        {
            string logPre = nameof(ProgressModel) + ".ApplyCompleteEvent" +
                            " -> " +
                            nameof(MainWindowViewModel) + "." + nameof(OnApplyComplete);

            if (succeed)
            {
                WixLogger.Trace(logPre + "(Success)");
                CompleteOperation();
            }
            else
            {
                WixLogger.Trace(logPre + "(Fail)");
                Fail();
            }
        }

        protected override void NotifyPropertyChanged(string property = "")
        {
            // Suppresses every notification, including ones raised by base members that call
            // through this override, once StopUIUpdate is true.
            if (!StopUIUpdate)
            {
                base.NotifyPropertyChanged(property);
            }
        }
        #endregion
    }
}
