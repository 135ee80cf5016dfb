namespace InstallerUI
{
    public static class WixLogger
    {
        /// <summary>Writes a line to the installer engine's log.</summary>
        public static void Trace(string message)
        {
            InstallerApp.Bootstrapper?.Engine?.Log(message);
        }
    }
}
