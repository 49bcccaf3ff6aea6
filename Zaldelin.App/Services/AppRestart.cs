using System.Runtime.InteropServices;

namespace Zaldelin.App.Services;

/// <summary>
/// Asks Windows to restart the app after an installer upgrade reaches Restart Manager. Registered
/// once at startup; the flags leave crashes, hangs and reboots out, so only an upgrade relaunches it.
/// </summary>
public static class AppRestart
{
    /// <summary>
    /// These three flags keep Windows from relaunching after a crash, a hang or a reboot.
    /// </summary>
    private const uint RestartNoCrash = 0x00000001;
    private const uint RestartNoHang = 0x00000002;
    private const uint RestartNoReboot = 0x00000008;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLineArgs, uint flags);

    /// <summary>Register the relaunch and carry the hand-off flag along. Safe to call unconditionally.</summary>
    public static void Register()
    {
        try
        {
            // The relaunch gets --background as its command line.
            RegisterApplicationRestart("--background", RestartNoCrash | RestartNoHang | RestartNoReboot);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Not running on Windows (development on another OS). Nothing to ask for.
        }
    }
}
