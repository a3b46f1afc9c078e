using System.ComponentModel;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace AlneTia.Agent.Service;

/// <summary>The Service Control Manager, reached through <see cref="ServiceController"/>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceControl : IServiceControl
{
    /// <summary>
    /// Win32 error the Service Control Manager reports for an unknown service name; only this code
    /// maps to NotInstalled.
    /// </summary>
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>How long a start or a stop may take before it counts as failed.</summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    public ServiceState GetState(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        try
        {
            // Every status except Paused is listed, so the discard arm stands for Paused.
            return service.Status switch
            {
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending => ServiceState.StopPending,
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.ContinuePending => ServiceState.ContinuePending,
                ServiceControllerStatus.PausePending => ServiceState.PausePending,
                _ => ServiceState.Paused,
            };
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            // Any other InvalidOperationException, such as access being denied, still propagates
            // to the caller.
            return ServiceState.NotInstalled;
        }
    }

    public bool TryStart(string serviceName) => TryControl(serviceName, StartAndWait);

    public bool TryRestart(string serviceName) => TryControl(serviceName, service =>
    {
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            // Stop throws while a stop is already pending; the wait below covers that case.
            if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
            // A stop that outlasts WaitTimeout throws here, so the start below is never attempted
            // and TryControl returns false.
            service.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
        }

        StartAndWait(service);
    });

    private static void StartAndWait(ServiceController service)
    {
        // A start that is already pending is only waited for.
        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
    }

    /// <summary>
    /// A missing service, a refused control request or a wait that runs out all become false; other
    /// exceptions propagate.
    /// </summary>
    private static bool TryControl(string serviceName, Action<ServiceController> control)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            control(service);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }
}
