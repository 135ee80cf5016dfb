/*
 * Names every state the installer window can be in and the intents it can start with.
 * IsProgressing picks out the three states in which the engine is still working.
 */
namespace InstallerUI.Enums
{
    public enum InstallState
    {
        Install,
        Installing,
        Installed,
        Update,
        Updating,
        Updated,
        UpToDate,
        Uninstall,
        Uninstalling,
        Uninstalled,
        InstallFailed,
        UninstallFailed,
        PrivacyScreen,
        InvalidArch
    }

    /// <summary>
    /// Every InstallIntent name also appears in InstallState, but there are no intermediate or
    /// failure states here.
    /// </summary>
    public enum InstallIntent
    {
        Install,
        Update,
        UpToDate,
        Uninstall,
        InvalidArch
    }

    public static class InstallStateExtensions
    {
        /// <summary>True while the engine is working: installing, updating or uninstalling.</summary>
        public static bool IsProgressing(this InstallState state)
        {
            return state == InstallState.Installing || state == InstallState.Updating || state == InstallState.Uninstalling;
        }
    }
}
