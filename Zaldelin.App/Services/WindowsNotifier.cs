using System.Runtime.InteropServices;
using Zaldelin.App.Logic;

namespace Zaldelin.App.Services;

/// <summary>
/// The Windows notifications that tell other processes something happened.
///
/// Setting <c>HKCU\…\Internet Settings</c>'s <c>ProxyEnable</c> value by itself does neither of
/// these, so a running browser keeps the settings it read at startup and has to be restarted.
/// </summary>
public sealed class WindowsNotifier : ISystemNotifier
{
    /// <summary>
    /// Option 39 tells the settings layer; option 37 refreshes existing connections.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;
    private static readonly nint HwndBroadcast = new(0xFFFF);

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint hInternet, int option, nint buffer, int bufferLength);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(
        nint hWnd, uint msg, nuint wParam, string lParam, uint flags, uint timeout, out nuint result);

    public void NotifyProxyChanged()
    {
        // Both calls are required: the first tells the settings layer, the second makes already
        // open connections pick the value up. Neither can fail in a way worth surfacing, since
        // the registry value has already been written and will take effect on the next start.
        InternetSetOption(0, InternetOptionSettingsChanged, 0, 0);
        // Return values are ignored; the registry value still takes effect on the next start.
        InternetSetOption(0, InternetOptionRefresh, 0, 0);
    }

    /// <summary>
    /// SMTO_ABORTIFHUNG with a 2000 ms timeout keeps one hung window from blocking the broadcast.
    /// </summary>
    public void BroadcastEnvironmentChanged()
        => SendMessageTimeout(HwndBroadcast, WmSettingChange, 0, "Environment", SmtoAbortIfHung, 2000, out _);
}
