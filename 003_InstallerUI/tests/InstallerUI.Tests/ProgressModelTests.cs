/*
 * Drives ProgressModel by raising engine callbacks by hand. Results are read from the
 * LoggingEngine's call log, the model's OverallProgress and its ApplyCompleteBroadcast. No test
 * passes the bootstrapper or the engine to the model, yet the counted Plan and Apply calls still
 * land in this engine. xUnit creates a new class instance for each test, so every test starts with
 * a fresh engine, log and bootstrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InstallerUI.Enums;
using InstallerUI.ViewModels;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace InstallerUI.Tests
{
    /// <summary>
    /// ProgressModel on the project's bootstrapper and the stand-in engine. The engine's callbacks
    /// reach the bootstrapper through its raisers, as the engine calls them.
    /// </summary>
    public class ProgressModelTests
    {
        /// <summary>
        /// Exposes the protected On* raisers so that a test can play the engine's side. Each
        /// wrapper builds the event arguments from the plain values the test passes in.
        /// </summary>
        private class EngineCallbacks : InstallerBootstrapper
        {
            public EngineCallbacks(IEngine engine) : base(engine, LaunchAction.Install, Display.Full, new Version(1, 0, 0, 0)) { }
            public void PlanDone(int status) { OnPlanComplete(new PlanCompleteEventArgs(status)); }
            public void ApplyStarts(int phases) { OnApplyBegin(new ApplyBeginEventArgs(phases)); }
            public void Cached(int percent) { OnCacheAcquireProgress(new CacheAcquireProgressEventArgs(percent)); }
            public void CacheDone() { OnCacheComplete(new CacheCompleteEventArgs()); }
            public void Executed(string package, int percent) { OnExecuteProgress(new ExecuteProgressEventArgs(package, percent)); }
            public void ApplyDone(int status) { OnApplyComplete(new ApplyCompleteEventArgs(status)); }
        }

        private readonly LoggingEngine engine = new LoggingEngine();
        private readonly EngineCallbacks bootstrapper;

        public ProgressModelTests()
        {
            bootstrapper = new EngineCallbacks(engine);
        }

        /// <summary>
        /// Counts log lines that begin with the given prefix, so "Apply(" matches every Apply call
        /// whatever its arguments.
        /// </summary>
        private int Count(string call)
        {
            return engine.LogLines.Count(l => l.StartsWith(call));
        }

        [Fact]
        public void PlanIsFollowedByOneApplyPerPlan()
        {
            var model = new ProgressModel(InstallState.Installing);
            var results = new List<bool>();
            model.ApplyCompleteBroadcast += results.Add;

            model.StartPlan();
            bootstrapper.PlanDone(0);
            // A second successful plan with no new StartPlan must not start a second Apply.
            bootstrapper.PlanDone(0);
            Assert.Equal(1, Count("Plan(Install)"));
            Assert.Equal(1, Count("Apply("));

            model.StartPlan();
            // A failed plan starts no Apply and broadcasts false, yet the started plan stays
            // pending: the next successful PlanDone still applies it.
            bootstrapper.PlanDone(-1);
            Assert.Equal(1, Count("Apply("));
            Assert.Contains("PlanCompleted with Error", engine.LogLines);
            Assert.Equal(new[] { false }, results);
            bootstrapper.PlanDone(0);
            Assert.Equal(2, Count("Apply("));
        }

        [Fact]
        public void PlanActionFollowsTheState()
        {
            new ProgressModel(InstallState.Updating).StartPlan();
            new ProgressModel(InstallState.Uninstalling).StartPlan();
            Assert.Equal(1, Count("Plan(Install)"));
            Assert.Equal(1, Count("Plan(Uninstall)"));
            // Updating plans Install just as Installing does, Uninstalling plans Uninstall, and
            // Installed is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ProgressModel(InstallState.Installed).StartPlan());
        }

        [Fact]
        public void OverallProgressSumsCacheAndExecuteOverThePhases()
        {
            var model = new ProgressModel(InstallState.Installing);
            var raised = new List<string>();
            model.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // Progress is the cache percent plus the execute percent, divided by the phase count.
            // With no phases yet it is 0; after that it is 50/2 = 25, then 100/2 = 50, then (100 +
            // 40)/2 = 70.
            bootstrapper.Cached(50);
            Assert.Equal(0, model.OverallProgress);
            bootstrapper.ApplyStarts(2);
            Assert.Equal(25, model.OverallProgress);
            bootstrapper.CacheDone();
            Assert.Equal(50, model.OverallProgress);
            bootstrapper.Executed("A", 40);
            Assert.Equal(70, model.OverallProgress);
            Assert.Contains("OverallProgress", raised);

            // With one phase the sum, 100 + 40 = 140, is reported as 100.
            bootstrapper.ApplyStarts(1);
            Assert.Equal(100, model.OverallProgress);
        }

        [Fact]
        public void ExecuteDropKeepsProgressOnlyWhenThePackageChanges()
        {
            var model = new ProgressModel(InstallState.Installing);
            bootstrapper.ApplyStarts(2);
            bootstrapper.CacheDone();

            bootstrapper.Executed("A", 60);
            // After A 60, an A 30 is ignored and progress stays at 80. B 20 also holds 80, and B
            // 50 gives 95, so execute counts as 90: the 60 already shown plus B's rise of 30 from
            // 20.
            bootstrapper.Executed("A", 30);
            Assert.Equal(80, model.OverallProgress);
            bootstrapper.Executed("B", 20);
            Assert.Equal(80, model.OverallProgress);
            bootstrapper.Executed("B", 50);
            Assert.Equal(95, model.OverallProgress);

            model.RestartProgressCounters();
            Assert.Equal(0, model.OverallProgress);
        }

        [Fact]
        public void ApplyResultIsBroadcastAsSuccessOrFailure()
        {
            var model = new ProgressModel(InstallState.Installing);
            var results = new List<bool>();
            model.ApplyCompleteBroadcast += results.Add;

            bootstrapper.ApplyDone(0);
            // The cast needs unchecked because the constant exceeds int.MaxValue. This negative
            // status is expected to be broadcast as false.
            bootstrapper.ApplyDone(unchecked((int)0x80070643));

            Assert.Equal(new[] { true, false }, results);
        }
    }
}
