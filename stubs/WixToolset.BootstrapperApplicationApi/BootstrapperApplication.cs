// Stand-in for the installer engine's API (WixToolset.BootstrapperApplicationApi): the base class
// of a bootstrapper application. The engine raises these events through the protected raisers
// and calls Run to start the UI.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>
    /// Only nine of the engine's events are declared here, while the real class exposes many more;
    /// no engine sits behind this stub, so nothing reads a cancel flag or result back after a
    /// handler runs.
    /// </summary>
    public abstract class BootstrapperApplication
    {
        protected BootstrapperApplication(IEngine engine)
        {
            Engine = engine;
        }

        public IEngine Engine { get; }

        public event EventHandler<DetectBeginEventArgs> DetectBegin;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanPackageCompleteEventArgs> PlanPackageComplete;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        public event EventHandler<CacheAcquireProgressEventArgs> CacheAcquireProgress;
        public event EventHandler<CacheCompleteEventArgs> CacheComplete;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        protected internal abstract void Run();

        protected virtual void OnDetectBegin(DetectBeginEventArgs args) { DetectBegin?.Invoke(this, args); }
        protected virtual void OnDetectComplete(DetectCompleteEventArgs args) { DetectComplete?.Invoke(this, args); }
        protected virtual void OnPlanPackageComplete(PlanPackageCompleteEventArgs args) { PlanPackageComplete?.Invoke(this, args); }
        protected virtual void OnPlanComplete(PlanCompleteEventArgs args) { PlanComplete?.Invoke(this, args); }
        protected virtual void OnApplyBegin(ApplyBeginEventArgs args) { ApplyBegin?.Invoke(this, args); }
        protected virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { CacheAcquireProgress?.Invoke(this, args); }
        protected virtual void OnCacheComplete(CacheCompleteEventArgs args) { CacheComplete?.Invoke(this, args); }
        protected virtual void OnExecuteProgress(ExecuteProgressEventArgs args) { ExecuteProgress?.Invoke(this, args); }
        protected virtual void OnApplyComplete(ApplyCompleteEventArgs args) { ApplyComplete?.Invoke(this, args); }
    }
}
