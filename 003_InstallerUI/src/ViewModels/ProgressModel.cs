using System;
using WixToolset.BootstrapperApplicationApi;
using InstallerUI.Enums;

namespace InstallerUI.ViewModels
{
    /// <summary>
    /// Follows cache and execute progress from engine events, chains plan to apply, and reports the
    /// apply result through ApplyCompleteBroadcast.
    /// </summary>
    public class ProgressModel : Bindable
    {
        /// <summary>
        /// Progress percentage of caching - packages downloading, as per WixCacheProgressCallback.
        /// </summary>
        private int cacheProgress;

        /// <summary>
        /// Progress percentage of the currently package executing (e.g. installed), as per WixExecuteProgressCallback.
        /// </summary>
        private int executeProgress;

        /// <summary>
        /// Count of phases (cache, install, uninstall) calculates from value WixApplyBeginCallback expected.
        /// </summary>
        private int phaseCount;
        private InstallState installState;

        private bool applyStarted;

        /// <summary>
        /// Holds the sum of the abandoned packages' progress parts. See ApplyExecuteProgress().
        /// </summary>
        private int cancelledExecuteProgress;

        public event Action<bool> ApplyCompleteBroadcast;

        private object lockProgress = new object();
        private string execProgressPackageId = String.Empty;

        public ProgressModel() { }

        public ProgressModel(InstallState installState)
        {
            InstallState = installState;
            InstallerApp.Bootstrapper.PlanComplete += this.PlanComplete;
            InstallerApp.Bootstrapper.ApplyComplete += this.ApplyComplete;
            InstallerApp.Bootstrapper.ExecuteProgress += this.ApplyExecuteProgress;
            InstallerApp.Bootstrapper.ApplyBegin += this.ApplyBegin;
            InstallerApp.Bootstrapper.CacheAcquireProgress += this.CacheAcquireProgress;
            InstallerApp.Bootstrapper.CacheComplete += this.CacheComplete;
        }

        public InstallState InstallState
        {
            get { return installState; }
            set
            {
                installState = value;
                NotifyPropertyChanged(nameof(InstallState));
            }
        }

        /// <summary>
        /// Overall progress (cache, execute), calculated from individual values from cache and execute.
        /// </summary>
        public int OverallProgress
        {
            // Worked example: with phaseCount 2, cache 100, execute 40 and cancelled 0, the result
            // is 140 / 2 = 70%. Before ApplyBegin, phaseCount is 0 and the result is 0. Sums above
            // 100 are capped.
            get
            {
                // We play tricks here. If we were to update the OverallProgress while packages
                // are still being downloaded/verified, then we would want to divide by two, since
                // progress here is split between those first two phases and the execute phase.
                // However, if we already have cached all packages, we update the cacheProgress
                // value to 100, so if we again divide by two we will only have progressed half way.
                // When the first phase is complete the bar will jump to 50%.
                //
                // Instead the most user friendly thing to do here is leave the division until after
                // all package caching is completed. When caching is complete it restarts the phase count
                // and therefore we will be exactly half way through the phases when caching is done.
                // From then on out the first half of phases we are executing will be what makes up
                // the first 50% of the overall bar, and so on for the second set of phases.
                return Math.Min(100, phaseCount == 0 ? 0 : ((cacheProgress + executeProgress + cancelledExecuteProgress)
                                                                    / phaseCount));
            }
        }

        public void RestartProgressCounters()
        {
            applyStarted = false;

            // reset progress bar counters back to zero for the next phase.
            cacheProgress = 0;
            executeProgress = 0;
            cancelledExecuteProgress = 0;
            phaseCount = 0;

            execProgressPackageId = String.Empty;
        }

        public void StartPlan()
        {
            RestartProgressCounters();

            switch (InstallState)
            {
                case InstallState.Installing:
                case InstallState.Updating:
                    InstallerApp.Bootstrapper.Plan(LaunchAction.Install);
                    break;

                case InstallState.Uninstalling:
                    InstallerApp.Bootstrapper.Plan(LaunchAction.Uninstall);
                    break;
                default:
                    // Only progressing states can be planned. Any other state is rejected.
                    throw new ArgumentException("Invalid state of installer");
            }
        }

        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            WixLogger.Trace("[ApplyComplete] Operation is ended");
            NotifyPropertyChanged(nameof(OverallProgress));
            NotifyPropertyChanged("Progress");

            // The status is an HRESULT: negative means failure.
            bool succeed = e.Status >= 0;
            // The result is broadcast before any dispatcher shutdown, so the view model handles it
            // first.
            ApplyCompleteBroadcast?.Invoke(succeed);

            // Close the Dispatcher if e.g. in silent mode.
            // In UI mode we will close the dispatcher once the close button is clicked.
            if (InstallerApp.DisplayUiLevel != Display.Full && InstallerApp.DisplayUiLevel != Display.Passive)
            {
                WixLogger.Trace("Stopping the Dispatcher (in silent mode)");
                InstallerApp.UiThreadDispatcher.InvokeShutdown();
            }

            WixLogger.Trace("[ApplyComplete] End");
        }

        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            phaseCount = e.PhaseCount;
            NotifyPropertyChanged(nameof(OverallProgress));
            NotifyPropertyChanged("Progress");
        }

        private void CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            // The lock serializes updates to the shared counters across engine callbacks.
            lock (lockProgress)
            {
                this.cacheProgress = e.OverallPercentage;
                NotifyPropertyChanged(nameof(OverallProgress));
                NotifyPropertyChanged("Progress");
            }
        }

        private void CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            lock (lockProgress)
            {
                // Caching is done, so its share of the overall progress is complete.
                this.cacheProgress = 100;
                NotifyPropertyChanged(nameof(OverallProgress));
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// A drop in percentage when the package changes is added to cancelledExecuteProgress, so
        /// the bar does not move back. For example, package A at 60 followed by package B at 20
        /// gives cancelled 40 and execute 20, still 60 in total. A drop within the same package is
        /// ignored.
        /// </summary>
        private void ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            lock (lockProgress)
            {
                if (executeProgress <= e.OverallPercentage)
                {
                    executeProgress = e.OverallPercentage;
                }
                else if (e.PackageId != execProgressPackageId)
                {
                    cancelledExecuteProgress += executeProgress - e.OverallPercentage;
                    executeProgress = e.OverallPercentage;
                }

                execProgressPackageId = e.PackageId;

                NotifyPropertyChanged(nameof(OverallProgress));
                NotifyPropertyChanged("Progress");
            }
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (e.Status >= 0)
            {
                // Apply is called only once per plan, even if PlanComplete is raised again.
                // RestartProgressCounters clears the flag for a retry.
                if (!applyStarted)
                {
                    InstallerApp.Bootstrapper.Engine.Apply(InstallerApp.MainWindowHandle);
                    applyStarted = true;
                }
            }
            else
            {
                WixLogger.Trace("PlanCompleted with Error");
                // Nothing is applied, so the failure is reported as the apply result, and a silent
                // run stops its dispatcher as ApplyComplete does.
                ApplyCompleteBroadcast?.Invoke(false);
                if (InstallerApp.DisplayUiLevel != Display.Full && InstallerApp.DisplayUiLevel != Display.Passive)
                {
                    InstallerApp.UiThreadDispatcher.InvokeShutdown();
                }
            }
        }
    }
}
