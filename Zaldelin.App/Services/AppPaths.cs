using System.IO;

namespace Zaldelin.App.Services;

/// <summary>Where the signed-in session and trust anchor live (per user, not machine-wide).</summary>
public static class AppPaths
{

    /// <summary>
    /// Resolved once per process under the user's local app data folder.
    /// </summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zaldelin");

    public static string Session => Path.Combine(Directory, "session.json");

    /// <summary>The trust anchor issued at first sign-in.</summary>
    public static string CaPem => Path.Combine(Directory, "ca.pem");

    /// <summary>The most recently served rule set, so a restart keeps the state you saw.</summary>
    public static string RulesCache => Path.Combine(Directory, "rules.json");

    /// <summary>Where the app records what goes wrong when there is no console attached.</summary>
    public static string Log => Path.Combine(Directory, "app.log");

    /// <summary>
    /// Call before writing any of the files above; creating a directory that already exists does
    /// nothing.
    /// </summary>
    public static void Ensure() => System.IO.Directory.CreateDirectory(Directory);
}
