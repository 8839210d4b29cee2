/*
 * Names the installer's invocation modes: the main MSI run, an interactive install, or silent
 * install, reinstall and uninstall.
 */
namespace Installer
{
    public enum InvokeType
    {
        MainMsi = 0, // default
        InteractiveInstall,
        SilentInstall,
        SilentReinstall,
        SilentUninstall,
    }
}
