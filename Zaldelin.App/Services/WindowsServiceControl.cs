/*
 * Reports the state of the Zaldelin Windows service and starts it by running sc.exe elevated.
 * TryStart first calls Query and acts only when the service is stopped. It then waits up to
 * fifteen seconds for sc.exe and treats only a finished process with exit code zero as success.
 */
using System.ComponentModel;
using Zaldelin.App.Logic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Zaldelin.App.Services;

/// <summary>
/// Queries the installed Zaldelin service and starts it through an elevation prompt.
/// Stopping or disabling — like installing — belongs to the installer.
/// </summary>
public sealed class WindowsServiceControl : IServiceControl
{
    public const string ServiceName = "Zaldelin";

    public ServiceState Query()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Disabled takes precedence over the run status, so a disabled service reads as
            // Disabled whatever its Status.
            if (controller.StartType == ServiceStartMode.Disabled) return ServiceState.Disabled;

            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.StartPending
                    or ServiceControllerStatus.ContinuePending => ServiceState.Starting,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                _ => ServiceState.Unknown,
            };
        }
        catch (InvalidOperationException)
        {
            // Reading the controller's properties raises InvalidOperationException when no service
            // of this name exists, which is reported as NotInstalled.
            return ServiceState.NotInstalled;
        }
        catch (Win32Exception)
        {
            return ServiceState.Unknown;
        }
    }

    public bool TryStart()
    {
        if (Query() != ServiceState.Stopped)
        {
            return false;
        }

        try
        {
            // sc.exe through an elevation prompt: starting the service needs rights a standard
            // user does not have.
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
                $"start {ServiceName}")
            {
                // UseShellExecute is needed for the runas verb to show the elevation prompt;
                // declining the prompt raises Win32Exception, which returns false.
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            process?.WaitForExit(15_000);
            return process is { HasExited: true, ExitCode: 0 };
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
