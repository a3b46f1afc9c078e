using System.Text.Json;
using AlneTia.Agent.Security;
using AlneTia.Agent.Service;
using AlneTia.Agent.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlneTia.Agent.Tests;

public sealed class GuardEnrollmentSeederTests : IDisposable
{
    /// <summary>
    /// Upper case on purpose: the seed must store it lowercased.
    /// </summary>
    private const string VmId = "0F8FAD5B-D9CB-469F-A165-70867728950E";
    private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory();
    private string GuardRoot => Path.Combine(_temp.FullName, "guard");
    private string SettingsPath => Path.Combine(_temp.FullName, "agentsettings.json");
    private string SeedPath => Path.Combine(GuardRoot, GuardEnrollmentSeeder.SeedFileName);

    public void Dispose() => _temp.Delete(recursive: true);

    private sealed class TestServiceControl(ServiceState state) : IServiceControl
    {
        public int Starts, Restarts;
        public ServiceState GetState(string serviceName) => state;
        public bool TryStart(string serviceName) { Starts++; return true; }
        public bool TryRestart(string serviceName) { Restarts++; return true; }
    }

    private GuardEnrollmentSeeder Seeder(IServiceControl control) => new(
        NullLogger<GuardEnrollmentSeeder>.Instance, SettingsPath, GuardRoot, control, File.WriteAllText);

    private void WriteSettings(string apiBase, string vmId, string agentKey) => File.WriteAllText(SettingsPath,
        JsonSerializer.Serialize(new { Agent = new { ApiBase = apiBase, VmId = vmId, AgentKey = agentKey } }));

    [Theory]
    [InlineData(ServiceState.Running)]
    [InlineData(ServiceState.Stopped)]
    public void SeedsOnceThenWaitsForTheGuardToImport(ServiceState guardState)
    {
        // Surrounding spaces must be trimmed, while the trailing slash is kept.
        WriteSettings(" https://platform.example/ ", VmId, "agent-key");
        var control = new TestServiceControl(guardState);
        var seeder = Seeder(control);

        Assert.Equal(GuardSeedOutcome.Seeded, seeder.Seed());
        var seed = JsonDocument.Parse(File.ReadAllText(SeedPath)).RootElement;
        Assert.Equal("https://platform.example/", seed.GetProperty("baseUrl").GetString());
        Assert.Equal(VmId.ToLowerInvariant(), seed.GetProperty("virtualMachineId").GetString());
        Assert.Equal("agent-key", seed.GetProperty("agentKey").GetString());
        // A running guard is restarted to pick the seed up; a stopped one is only started.
        var running = guardState == ServiceState.Running;
        Assert.Equal((running ? 1 : 0, running ? 0 : 1), (control.Restarts, control.Starts));

        // The seed file is still on disk because no guard imported it, so nothing is rewritten and
        // the guard is not touched again.
        Assert.Equal(GuardSeedOutcome.SeedAlreadyPending, seeder.Seed());
        Assert.Equal(1, control.Restarts + control.Starts);
    }

    [Fact]
    public void NoGuardInstalledWritesNothing()
    {
        WriteSettings("https://platform.example", VmId, "agent-key");
        Assert.Equal(GuardSeedOutcome.NoGuardInstalled, Seeder(new TestServiceControl(ServiceState.NotInstalled)).Seed());
        // Not even the guard directory may be created.
        Assert.False(Directory.Exists(GuardRoot));
    }

    [Fact]
    public void AnEnrolledGuardIsLeftAlone()
    {
        WriteSettings("https://platform.example", VmId, "agent-key");
        Directory.CreateDirectory(GuardRoot);
        // The enrollment store only has to exist; its content is never read here.
        File.WriteAllText(Path.Combine(GuardRoot, GuardEnrollmentSeeder.EnrollmentStoreFileName), "sealed");
        var control = new TestServiceControl(ServiceState.Running);

        Assert.Equal(GuardSeedOutcome.AlreadyEnrolled, Seeder(control).Seed());
        Assert.False(File.Exists(SeedPath));
        Assert.Equal(0, control.Restarts);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(VmId, " ")]
    [InlineData("vm-7", "agent-key")]
    public void IncompleteEnrollmentIsNotSeeded(string? vmId, string? agentKey)
    {
        // The null case leaves the settings file absent.
        if (vmId is not null) WriteSettings("https://platform.example", vmId, agentKey!);
        Assert.Equal(GuardSeedOutcome.EnrollmentIncomplete, Seeder(new TestServiceControl(ServiceState.Running)).Seed());
        Assert.False(File.Exists(SeedPath));
    }

    [Fact]
    public void MalformedSettingsFailWithoutThrowing()
    {
        // Truncated JSON must yield Failed, and LastOutcome must record it.
        File.WriteAllText(SettingsPath, "{ \"Agent\": ");
        var seeder = Seeder(new TestServiceControl(ServiceState.Running));
        Assert.Equal(GuardSeedOutcome.Failed, seeder.Seed());
        Assert.Equal(GuardSeedOutcome.Failed, seeder.LastOutcome);
    }

    [Fact]
    public void ProtectedSecretsAreToldFromPlainText()
    {
        // The "dpapi:" prefix is what marks a secret as protected.
        Assert.True(SecretProtector.IsProtected("dpapi:AQAAANCMnd8B"));
        Assert.False(SecretProtector.IsProtected("agent-key"));
    }
}

public sealed class AntiTamperStoreTests
{
    [Fact]
    public void SelfHealsOnlyAStoppedAgentWithAntiTamperOn()
    {
        Assert.True(AntiTamperStore.ShouldSelfHeal(true, ServiceState.Stopped));
        Assert.False(AntiTamperStore.ShouldSelfHeal(false, ServiceState.Stopped));
        // A stop already in progress does not count as stopped.
        Assert.False(AntiTamperStore.ShouldSelfHeal(true, ServiceState.StopPending));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("null")]
    [InlineData("[{\"TimeUtc\":")]
    public void AMissingOrCorruptQueueIsEmpty(string? json) => Assert.Empty(AntiTamperStore.DeserializeQueue(json));

    [Fact]
    public void TheQueueRoundTripsAndKeepsTheNewest()
    {
        var start = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        IReadOnlyList<TamperRestart> queue = [];
        for (var i = 0; i < 5; i++)
        {
            // Five appends with max 3 drop the two oldest, leaving restarts 2, 3 and 4.
            queue = AntiTamperStore.AppendCapped(queue, new TamperRestart(start.AddMinutes(i), $"restart {i}"), max: 3);
        }

        Assert.Equal(["restart 2", "restart 3", "restart 4"], queue.Select(r => r.Message));
        // Serializing and reading back must give equal entries in the same order.
        Assert.Equal(queue, AntiTamperStore.DeserializeQueue(AntiTamperStore.SerializeQueue(queue)));
    }
}
