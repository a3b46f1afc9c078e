using AlneTia.Agent.Shared;

namespace AlneTia.Agent.Service;

/// <summary>
/// A tamper self-heal that happened while the platform was unreachable (e.g. offline
/// overnight), persisted so it is reported once contact is restored rather than lost with
/// the running process.
/// </summary>
public sealed record TamperRestart(DateTimeOffset TimeUtc, string Message);

/// <summary>
/// The agent's persistent, non-secret tamper state, kept under
/// <c>HKLM\SOFTWARE\AlneTia\ScreenMonitorAgent</c>:
/// <list type="bullet">
/// <item><description><see cref="EnabledValue"/> — the installer-written anti-tamper flag.
/// It lives in the registry (not on the package path) because it must drive uninstall's
/// disarm decision even after an in-place upgrade has replaced every package file.</description></item>
/// <item><description><see cref="QueueValue"/> — tamper restarts not yet acknowledged by the
/// platform, JSON-serialized and capped at <see cref="MaxQueue"/>.</description></item>
/// </list>
/// </summary>
public static class AntiTamperStore
{
    /// <summary>
    /// Opened under HKLM, so writes need administrator or SYSTEM rights; reads of a missing key
    /// yield null rather than throwing.
    /// </summary>
    private const string KeyPath = "SOFTWARE\\AlneTia\\ScreenMonitorAgent";
    private const string EnabledValue = "AntiTamperEnabled";
    private const string QueueValue = "PendingTamperRestarts";

    /// <summary>The persisted queue keeps at most this many entries (the newest win).</summary>
    public const int MaxQueue = 100;

    // ---------------- decisions (pure) ----------------

    /// <summary>
    /// Whether a stopped agent should be self-healing back to life this heartbeat. Gated on
    /// <paramref name="antiTamperEnabled"/>: with anti-tamper off, an administrator stopping
    /// the agent is final and the watchdog stands down.
    /// </summary>
    public static bool ShouldSelfHeal(bool antiTamperEnabled, ServiceState state) =>
        antiTamperEnabled && state == ServiceState.Stopped;

    /// <summary>
    /// The persisted queue as JSON (heartbeat diagnostic wire format:
    /// <c>[{ "TimeUtc": "...", "Message": "..." }]</c>).
    /// </summary>
    public static string SerializeQueue(IReadOnlyList<TamperRestart> restarts) =>
        System.Text.Json.JsonSerializer.Serialize(restarts);

    /// <summary>Parses the persisted queue; a missing, unreadable, or corrupt value is an empty queue.</summary>
    public static IReadOnlyList<TamperRestart> DeserializeQueue(string? json)
    {
        // Null, empty or whitespace-only text means no queue was ever written, or it was removed
        // when drained.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<TamperRestart>();
        try
        {
            // A literal JSON "null" deserializes to null, which is treated as an empty queue
            // rather than an error.
            return System.Text.Json.JsonSerializer.Deserialize<List<TamperRestart>>(json) ?? new List<TamperRestart>();
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt queue must not wedge the tray or the heartbeat.
            return Array.Empty<TamperRestart>();
        }
    }

    /// <summary>Appends one restart and keeps the newest <paramref name="max"/> entries.</summary>
    public static IReadOnlyList<TamperRestart> AppendCapped(IReadOnlyList<TamperRestart> existing, TamperRestart added, int max = MaxQueue)
    {
        // The newest entry goes last, so the oldest entries sit at the front and are the ones
        // trimmed.
        var list = new List<TamperRestart>(existing) { added };
        if (list.Count > max)
        {
            // Drops from the front, keeping the newest max entries. With 100 existing and max 100,
            // adding one gives 101, so one oldest entry is removed.
            list.RemoveRange(0, list.Count - max);
        }
        return list;
    }

    // ---------------- Windows registry mirror ----------------

    /// <summary>Persists the anti-tamper flag (installer, after a successful API enrollment).</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void WriteEnabled(bool enabled)
    {
        // CreateSubKey opens the key if it already exists, so the installer's first write and
        // later rewrites take the same path.
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(KeyPath, writable: true);
        key.SetValue(EnabledValue, enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
    }

    /// <summary>Whether anti-tamper is enabled; a missing value reads as disabled.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool ReadEnabled()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyPath);
        // Only a DWORD reads as int. A string or other kind of value, a missing key or a zero all
        // read as disabled.
        return key?.GetValue(EnabledValue) is int value && value != 0;
    }

    /// <summary>The persisted queue; a missing or corrupt value reads as empty.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IReadOnlyList<TamperRestart> ReadQueue()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyPath);
        return DeserializeQueue(key?.GetValue(QueueValue) as string);
    }

    /// <summary>
    /// Persists the queue, or removes the value entirely when the queue is empty (so a fully
    /// drained queue leaves no trace in the tray's restart section).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void WriteQueue(IReadOnlyList<TamperRestart> restarts)
    {
        if (restarts.Count == 0)
        {
            // OpenSubKey rather than CreateSubKey, so draining an empty queue never creates the
            // key. A missing key makes this a no-op.
            using var emptyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyPath, writable: true);
            emptyKey?.DeleteValue(QueueValue, throwOnMissingValue: false);
            return;
        }

        // A non-empty queue is stored as one REG_SZ holding the whole JSON array, replacing any
        // previous value.
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(KeyPath, writable: true);
        key.SetValue(QueueValue, SerializeQueue(restarts), Microsoft.Win32.RegistryValueKind.String);
    }
}
