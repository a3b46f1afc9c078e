using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AlneTia.Agent.ScreenCapture;

/// <summary>
/// A cheap description of the session the capture process is running in, for the capture
/// diagnostics.
/// </summary>
public static class SessionRenderState
{
    /// <summary>
    /// The window the user is working in, or <see cref="IntPtr.Zero"/> if the session has none.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// The session's connection state as WTS reports it.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int sessionId, int infoClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// <c>WTSConnectState</c>, from <c>WtsApi32.h</c>.
    /// </summary>
    private const int WTSConnectStateClass = 8;

    /// <summary>
    /// Returns null when the session has a foreground window or the check fails; otherwise a note
    /// that the session has none, with its connection state where it can be read.
    /// </summary>
    public static string? DiagnoseIfNotRendering()
    {
        try
        {
            // Any foreground window means no note: the diagnosis is only offered for sessions
            // without one.
            if (GetForegroundWindow() != IntPtr.Zero)
            {
                return null;
            }

            var state = TryGetConnectState();
            // When the state cannot be read the sentence simply omits it rather than saying
            // "unknown".
            var stateNote = state is null ? string.Empty : $"; session connect state is {state}";
            return "Also observed: the session has no foreground window" + stateNote + ". That is common "
                + "on an unattended remote session and is NOT on its own a reason capture cannot "
                + "work -- a healthy backend captures fine in this state. It is recorded because it "
                + "travels with a session whose desktop is being redrawn rarely, which is where a "
                + "stale capture session is hardest to tell from a broken one.";
        }
        catch
        {
            // A diagnostic must never break capture selection, so any failure here yields no note.
            return null;
        }
    }

    /// <returns>The state's name, or null where it cannot be read.</returns>
    private static string? TryGetConnectState()
    {
        var pointer = nint.Zero;
        try
        {
            // Queries the current process's session on the local server (server handle zero). The
            // buffer must hold at least one int for the read below.
            if (!WTSQuerySessionInformationW(nint.Zero, Process.GetCurrentProcess().SessionId, WTSConnectStateClass, out pointer, out int bytes) ||
                pointer == nint.Zero || bytes < sizeof(int))
            {
                return null;
            }

            // Names follow the WTS_CONNECTSTATE_CLASS order; any other value is reported with its
            // raw number.
            return Marshal.ReadInt32(pointer) switch
            {
                0 => "Active",
                1 => "Connected",
                2 => "ConnectQuery",
                3 => "Shadow",
                4 => "Disconnected",
                5 => "Idle",
                6 => "Listen",
                7 => "Reset",
                8 => "Down",
                9 => "Init",
                var other => $"unknown ({other})",
            };
        }
        catch
        {
            return null;
        }
        finally
        {
            // The buffer is allocated by WTS and must be freed with WTSFreeMemory, even when
            // reading it threw.
            if (pointer != nint.Zero)
            {
                WTSFreeMemory(pointer);
            }
        }
    }
}
