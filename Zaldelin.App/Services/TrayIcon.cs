/*
 * Shows a notification-area icon whose glyph follows the taskbar theme and whose tooltip follows
 * the view model's headline title. The constructor builds the context menu, picks the glyph,
 * subscribes to system preference changes and to the view model, then sets the first tooltip.
 * Dispose removes both subscriptions and hides the icon.
 */
using System.ComponentModel;
using Zaldelin.App.Logic;
using Zaldelin.App.ViewModels;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsSystemInformation = System.Windows.Forms.SystemInformation;

namespace Zaldelin.App.Services;

/// <summary>
/// The notification-area presence, so the protection state can be read — and the app opened —
/// without restoring and raising the window.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinFormsNotifyIcon _icon;
    private readonly MainViewModel _vm;
    private readonly IRegistryAccess _registry;
    /// <summary>
    /// Null until the first ApplyTheme, so the first call always loads an icon; later calls reload
    /// only when the chosen glyph actually changes.
    /// </summary>
    private bool? _dark;

    public TrayIcon(
        MainViewModel vm,
        IRegistryAccess registry,
        Action open,
        Action openSetup,
        Action quit)
    {
        _vm = vm;
        _registry = registry;

        var menu = new WinFormsContextMenuStrip();
        var openItem = new WinFormsToolStripMenuItem("Open Zaldelin");
        openItem.Click += (_, _) => open();

        var setupItem = new WinFormsToolStripMenuItem("Open setup…");
        setupItem.Click += (_, _) => openSetup();

        var quitItem = new WinFormsToolStripMenuItem("Quit Zaldelin");
        quitItem.Click += (_, _) => quit();

        menu.Items.AddRange([openItem, setupItem, new WinFormsToolStripSeparator(), quitItem]);

        _icon = new WinFormsNotifyIcon
        {
            Text = "Zaldelin",
            ContextMenuStrip = menu,
            Visible = true,
        };

        // Only a left click opens the app; the right click is left to the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == WinFormsMouseButtons.Left) open(); };

        ApplyTheme();
        SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
        vm.PropertyChanged += OnChanged;
        Update();
    }

    /// <summary>
    /// Loads the glyph from the app's pack URI at the system's small-icon size.
    /// </summary>
    private static System.Drawing.Icon LoadIcon(bool darkGlyph)
    {
        using var stream = WpfApplication.GetResourceStream(
            new Uri($"pack://application:,,,/{TrayTheme.IconResource(darkGlyph)}"))!.Stream;
        return new System.Drawing.Icon(stream, WinFormsSystemInformation.SmallIconSize);
    }

    private void ApplyTheme()
    {
        var dark = TrayTheme.UseDarkGlyph(_registry);
        if (_dark == dark) return;
        _dark = dark;

        // The old icon is disposed only after the new one is assigned, so the tray is never left
        // holding a disposed icon.
        var previous = _icon.Icon;
        _icon.Icon = LoadIcon(dark);
        previous?.Dispose();
    }

    /// <summary>
    /// A theme change arrives as a user-preference change; the tray lives on the taskbar, so the
    /// glyph follows it.
    /// </summary>
    private void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.General
            or UserPreferenceCategory.VisualStyle)
        {
            ApplyTheme();
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to either Headline or HeadlineTitle refresh the tooltip; other property changes
        // are ignored.
        if (e.PropertyName is nameof(MainViewModel.HeadlineTitle) or nameof(MainViewModel.Headline))
        {
            Update();
        }
    }

    private void Update()
    {
        // NotifyIcon.Text is capped at 63 characters; anything longer throws.
        var tip = $"Zaldelin: {_vm.HeadlineTitle}";
        // Example: a 60-character title makes a 70-character tip, since the "Zaldelin: " prefix is
        // 10 characters, and it is cut to its first 63.
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;
    }

    public void Dispose()
    {
        // SystemEvents is static, so without this unsubscription it would keep this instance alive
        // and keep calling ApplyTheme on a disposed icon.
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        _vm.PropertyChanged -= OnChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
