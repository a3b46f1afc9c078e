namespace AlneTia.Agent.Shared;

/// <summary>
/// A Windows service's state as the Service Control Manager reports it, or that it is not
/// installed. Every pending or paused status keeps its own value, so none passes for
/// Stopped or Running.
/// </summary>
public enum ServiceState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
}
