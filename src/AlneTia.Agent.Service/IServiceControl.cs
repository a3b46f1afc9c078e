namespace AlneTia.Agent.Shared;

/// <summary>Reads and drives the state of a Windows service by name.</summary>
public interface IServiceControl
{
    ServiceState GetState(string serviceName);

    /// <summary>Starts the service and waits a bounded time for it to run; false when it does not.</summary>
    bool TryStart(string serviceName);

    /// <summary>Stops and starts the service, waiting a bounded time for each; false when either fails.</summary>
    bool TryRestart(string serviceName);
}
