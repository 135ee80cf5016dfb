// Stand-in for the installer engine's API (WixToolset.BootstrapperApplicationApi): its public
// entry that starts a bootstrapper application. The real one joins the engine first; this one
// only calls Run.
namespace WixToolset.BootstrapperApplicationApi
{
    public static class ManagedBootstrapperApplication
    {
        public static void Run(BootstrapperApplication application)
        {
            application.Run();
        }
    }
}
