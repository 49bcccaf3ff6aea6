using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Zaldelin.App;

// Click-to-open panel ("flyout") shown next to the taskbar.
public partial class TrayFlyout : Window
{
    public event EventHandler? OpenSetupRequested;
    public event EventHandler? AboutRequested;
    public event EventHandler? QuitRequested;
    /// <summary>UTC time the flyout was last hidden.</summary>
    public DateTime HiddenAt { get; private set; } = DateTime.MinValue;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    public TrayFlyout()
    {
        InitializeComponent();
        Deactivated += (_, _) =>
        {
            // Keep the flyout open while its own menu is showing.
            if (GearMenu.IsOpen) return;
            HideFlyout();
        };
        // Re-position whenever the content size settles.
        SizeChanged += (_, _) => { if (IsVisible) Position(); };
        DpiChanged += (_, _) => { if (IsVisible) Position(); };
    }

    public void ShowFlyout()
    {
        // Force handle creation so Position() has a valid window to move.
        new WindowInteropHelper(this).EnsureHandle();
        // Show fully transparent first so no frame is painted before the window is positioned.
        Opacity = 0;
        Show();
        // Forces measurement so ActualWidth and ActualHeight are current before Position reads
        // them.
        UpdateLayout();
        Position();
        Opacity = 1;
        Activate();
    }

    public void HideFlyout()
    {
        if (!IsVisible) return;
        // Recorded only on a real hide, so a repeated hide leaves the first timestamp.
        HiddenAt = DateTime.UtcNow;
        Hide();
    }

    private void Position()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the handle exists there is nothing to move, so the call is skipped.
        if (hwnd == IntPtr.Zero) return;

        // The monitor is the one under the cursor, not the one holding the window.
        var monitor = Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        var work = monitor.WorkingArea;
        var bounds = monitor.Bounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        // ActualWidth is in device-independent units while SetWindowPos takes pixels; at 150% a
        // 300-unit width becomes 450 pixels.
        int w = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int h = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);

        // Anchor flush against the taskbar's inner edge (WorkingArea): top-right for a
        // taskbar at the top, bottom-left for one on the left, bottom-right otherwise.
        int x, y;
        // WorkingArea excludes the taskbar, so an inset top or left edge shows where the taskbar
        // sits.
        if (work.Top > bounds.Top)            { x = work.Right - w; y = work.Top; }
        else if (work.Left > bounds.Left)     { x = work.Left;      y = work.Bottom - h; }
        else                                  { x = work.Right - w; y = work.Bottom - h; }

        // Keep the top-left corner inside the working area.
        x = Math.Max(work.Left, x);
        // Clamping only the top-left corner lets a flyout larger than the working area run off the
        // right or bottom.
        y = Math.Max(work.Top, y);

        // Zero size with SwpNoSize moves without resizing, and SwpNoActivate keeps focus from
        // shifting during the move.
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
    }

    private void OnGearClick(object sender, RoutedEventArgs e)
    {
        // The menu lives in a separate popup window: give it the flyout's DataContext
        // so its bindings resolve.
        GearMenu.DataContext = DataContext;
        GearMenu.PlacementTarget = GearButton;
        GearMenu.IsOpen = true;
    }
    private void OnOpenSetup(object sender, RoutedEventArgs e) { HideFlyout(); OpenSetupRequested?.Invoke(this, EventArgs.Empty); }
    private void OnAbout(object sender, RoutedEventArgs e)     { HideFlyout(); AboutRequested?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Quit leaves the flyout visible; the handler decides what happens to it.
    /// </summary>
    private void OnQuit(object sender, RoutedEventArgs e)      => QuitRequested?.Invoke(this, EventArgs.Empty);
}
