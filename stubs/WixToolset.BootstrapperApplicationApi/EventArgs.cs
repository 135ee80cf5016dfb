// Stand-in for the installer engine's API (WixToolset.BootstrapperApplicationApi): the event
// arguments, with the members the installer UI reads. Status values are HRESULTs.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>
    /// Unlike the real library, where most of these arguments derive from result-carrying or
    /// cancellable bases that the engine reads back, these classes carry only the values listed.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(int status) { Status = status; }
        public int Status { get; }
    }

    public class DetectBeginEventArgs : EventArgs
    {
        public DetectBeginEventArgs(RegistrationType registrationType) { RegistrationType = registrationType; }
        public RegistrationType RegistrationType { get; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs { public DetectCompleteEventArgs(int status) : base(status) { } }

    public class PlanPackageCompleteEventArgs : EventArgs { }

    public class PlanCompleteEventArgs : StatusEventArgs { public PlanCompleteEventArgs(int status) : base(status) { } }

    public class ApplyBeginEventArgs : EventArgs
    {
        public ApplyBeginEventArgs(int phaseCount) { PhaseCount = phaseCount; }
        public int PhaseCount { get; }
    }

    public class CacheAcquireProgressEventArgs : EventArgs
    {
        public CacheAcquireProgressEventArgs(int overallPercentage) { OverallPercentage = overallPercentage; }
        public int OverallPercentage { get; }
    }

    public class CacheCompleteEventArgs : EventArgs { }

    public class ExecuteProgressEventArgs : EventArgs
    {
        public ExecuteProgressEventArgs(string packageId, int overallPercentage)
        {
            PackageId = packageId;
            OverallPercentage = overallPercentage;
        }
        public string PackageId { get; }
        public int OverallPercentage { get; }
    }

    public class ApplyCompleteEventArgs : StatusEventArgs { public ApplyCompleteEventArgs(int status) : base(status) { } }
}
