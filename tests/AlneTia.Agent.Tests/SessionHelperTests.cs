using AlneTia.Agent.SessionHelper;
using Xunit;

namespace AlneTia.Agent.Tests;

public sealed class SessionLockMonitorTests
{
    [Fact]
    public void OffWindowsTheSessionReadsUnlockedAndNothingIsRaised()
    {
        var raised = false;
        var monitor = new SessionLockMonitor();
        monitor.LockStateChanged += _ => raised = true;

        // Off Windows, Start does nothing: the session reads unlocked and no event fires.
        monitor.Start();
        Assert.False(monitor.IsLocked);
        Assert.False(raised);

        monitor.Dispose();
        // A second Dispose must not throw.
        monitor.Dispose();
    }
}
