using System;

namespace InstallerUI.Helpers
{
    public static class VersionExtensions
    {
        /// <summary>True for 0.0.0.0, the version that stands for "none installed".</summary>
        public static bool IsEmpty(this Version version)
        {
            return version.Equals(new Version(0, 0, 0, 0));
        }
    }
}
