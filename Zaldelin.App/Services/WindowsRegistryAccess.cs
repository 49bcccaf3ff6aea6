/*
 * Reads, writes and deletes named values under the current-user or local-machine root chosen by
 * scope. Reads swallow access and I/O errors and return null, while writes and deletions let them
 * propagate.
 */
using System.Globalization;
using System.IO;
using Zaldelin.App.Logic;
using Microsoft.Win32;

namespace Zaldelin.App.Services;

/// <summary>Machine and user scopes, value expansion control, and one safe value-name deletion.</summary>
public sealed class WindowsRegistryAccess : IRegistryAccess
{
    /// <summary>
    /// Any scope other than CurrentUser maps to LocalMachine.
    /// </summary>
    private static RegistryKey Root(RegistryScope scope) =>
        scope == RegistryScope.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;

    public string? GetString(RegistryScope scope, string subKey, string name)
    {
        try
        {
            using var key = Root(scope).OpenSubKey(subKey);
            // Expandable strings come back with their %NAME% references intact. A DWORD arrives as
            // an int and is formatted invariantly, so 1 becomes "1".
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return value switch
            {
                string text => text,
                int number => number.ToString(CultureInfo.InvariantCulture),
                null => null,
                _ => value.ToString(),
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                    or UnauthorizedAccessException
                                    or IOException)
        {
            return null;
        }
    }

    public void SetString(RegistryScope scope, string subKey, string name, string value)
    {
        using var key = Root(scope).CreateSubKey(subKey, true);
        // A value containing % is stored as ExpandString, so a reference like %USERPROFILE% stays
        // expandable for other readers.
        key.SetValue(name, value,
            value.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    public void DeleteValue(RegistryScope scope, string subKey, string name)
    {
        using var key = Root(scope).OpenSubKey(subKey, true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
