/*
 * Tracks whether the Windows session is locked by checking which desktop receives input, treating
 * any desktop other than "Default", or any failure to read it, as locked. Start takes an initial
 * reading and subscribes to session-switch notifications. Each lock, unlock, remote connect or
 * disconnect triggers a fresh reading, and LockStateChanged fires only when that reading differs
 * from IsLocked. Dispose removes the subscription, after which Start can subscribe again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace AlneTia.Agent.SessionHelper;

public sealed class SessionLockMonitor : IDisposable
{
    bool _subscribed;

    public bool IsLocked { get; private set; }
    public event Action<bool>? LockStateChanged;

    public void Start()
    {
        // Repeated calls do nothing while subscribed, and on other platforms IsLocked stays false.
        if (_subscribed || !OperatingSystem.IsWindows()) return;
        IsLocked = QueryIsLocked();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        _subscribed = true;
    }

    void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // The mapped value only filters which reasons matter; the new state always comes from
        // re-querying the desktop.
        bool? next = e.Reason switch
        {
            SessionSwitchReason.SessionLock => true,
            SessionSwitchReason.SessionUnlock => false,
            SessionSwitchReason.RemoteDisconnect => true,
            SessionSwitchReason.RemoteConnect => false,
            _ => null,
        };
        if (next is null) return;

        bool actual = QueryIsLocked();
        // This suppresses the event when the query agrees with the cached state, for example a
        // RemoteConnect that lands on a still-locked desktop.
        if (actual == IsLocked) return;
        IsLocked = actual;
        LockStateChanged?.Invoke(IsLocked);
    }

    static bool QueryIsLocked()
    {
        if (!OperatingSystem.IsWindows()) return false;

        IntPtr desk = IntPtr.Zero;
        try
        {
            desk = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (desk == IntPtr.Zero)
            {
                // An input desktop this process cannot open is counted as locked.
                return true;
            }

            byte[] buf = new byte[256];
            if (!GetUserObjectInformationW(desk, UOI_NAME, buf, (uint)buf.Length, out uint needed))
            {
                return true;
            }

            // needed is a byte count, so it is passed straight to the UTF-16 decoder, and trailing
            // nulls are trimmed before the comparison.
            string name = Encoding.Unicode.GetString(buf, 0, (int)needed).TrimEnd('\0');
            return !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception from the native calls also reports locked, matching the failure
            // returns above.
            return true;
        }
        finally
        {
            // The handle is released on every return path, including the early failure returns and
            // the catch.
            if (desk != IntPtr.Zero) CloseDesktop(desk);
        }
    }

    public void Dispose()
    {
        if (!_subscribed) return;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _subscribed = false;
    }

    const int UOI_NAME = 2;
    const uint DESKTOP_READOBJECTS = 0x00000001;

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseDesktop(IntPtr hDesktop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserObjectInformationW(IntPtr hObj, int nIndex, byte[] pvInfo, uint nLength,
        out uint lpnLengthNeeded);
}
