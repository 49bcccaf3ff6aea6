namespace Zaldelin.App.Logic;

/// <summary>
/// Which colour of tray glyph reads against the Windows notification area. The tray sits on the
/// taskbar, so it follows the taskbar: the system flag first, and the apps flag for a machine where
/// only one of them has been set.
/// </summary>
public static class TrayTheme
{
    public const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>True when the tray icon should be the dark glyph (for a light taskbar).</summary>
    public static bool UseDarkGlyph(IRegistryAccess registry)
    {
        // The taskbar (system) flag wins; the apps flag is used only when the system flag is
        // absent.
        var value = registry.GetString(RegistryScope.CurrentUser, PersonalizeKey, "SystemUsesLightTheme")
                    ?? registry.GetString(RegistryScope.CurrentUser, PersonalizeKey, "AppsUseLightTheme");
        // Only "1" means light; a missing value or anything else gives the white glyph.
        return value?.Trim() == "1";
    }

    /// <summary>The embedded icon for a glyph, so the app and its tray share one mapping.</summary>
    public static string IconResource(bool darkGlyph)
        => darkGlyph ? "Resources/tray-dark.ico" : "Resources/tray-white.ico";
}
