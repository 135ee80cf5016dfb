// Stand-in for the installer engine's API (WixToolset.BootstrapperApplicationApi): the engine
// interface, holding only the calls the installer UI makes. The real engine is a host program.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IEngine
    {
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void SetVariableString(string name, string value, bool formatted);
        void Log(string message);
    }

    public enum LaunchAction { Unknown, Install, Uninstall }

    public enum Display { Unknown, None, Passive, Full }

    public enum RegistrationType { None, InProgress, Full }
}
