using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AlneTia.Agent.Security;

namespace AlneTia.Agent.Service;

/// <summary>
/// Hands the optional GitHub Guard its platform enrollment once, by dropping a seed file
/// where the guard expects it and restarting the guard.
/// </summary>
public sealed class GuardEnrollmentSeeder
{
    /// <summary>The optional service the guard installer registers (Windows service name).</summary>
    public const string GuardServiceName = "AlneTiaGitHubGuard";

    /// <summary>
    /// The guard's enrollment store, which the guard seals to itself with DPAPI LocalMachine
    /// (<c>GitHubGuardEnrollmentStore</c> in the guard). Absent until the guard enrolls.
    /// </summary>
    public const string EnrollmentStoreFileName = "enrollment.dat";

    /// <summary>
    /// The file the agent drops for the guard to seed itself from once. The guard imports it
    /// with its own DPAPI seal and deletes it, so no durable plaintext credential ever exists
    /// outside the agent's own protected config.
    /// </summary>
    public const string SeedFileName = "enrollment-seed.json";

    private readonly ILogger<GuardEnrollmentSeeder> _logger;
    private readonly string _settingsPath;
    private readonly string _guardRoot;
    private readonly IServiceControl _serviceControl;
    private readonly Action<string, string> _writeRestricted;

    /// <param name="settingsPath">The live agentsettings; enrollment is read from its Agent section.</param>
    /// <param name="guardRoot">The guard's fixed root, where its LocalMachine-sealed store lives.</param>
    /// <param name="writeRestricted">
    /// Writes the seed file SYSTEM + Administrators only, since the file carries the
    /// host-wide agent key.
    /// </param>
    public GuardEnrollmentSeeder(
        ILogger<GuardEnrollmentSeeder> logger,
        string settingsPath,
        string guardRoot,
        IServiceControl serviceControl,
        Action<string, string>? writeRestricted = null)
    {
        _logger = logger;
        _settingsPath = settingsPath;
        _guardRoot = guardRoot;
        _serviceControl = serviceControl;
        // Tests can inject a plain writer. Without one, the ACL-restricted Windows writer is used.
        _writeRestricted = writeRestricted ?? WriteSystemAndAdministratorsOnly;
    }

    /// <summary>The fixed guard root: machine ACLs, not something config may redirect.</summary>
    public static string ResolveGuardRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlneTia", "GitHubGuard");

    /// <summary>The most recent attempt's outcome (null before the first), for tests and logs.</summary>
    public GuardSeedOutcome? LastOutcome { get; private set; }

    /// <summary>
    /// Runs one heartbeat's worth of work. Never throws: a seeding failure is logged and
    /// retried on the next heartbeat.
    /// </summary>
    public GuardSeedOutcome Seed()
    {
        var outcome = SeedOnce();
        LastOutcome = outcome;
        return outcome;
    }

    private GuardSeedOutcome SeedOnce()
    {
        try
        {
            // No guard installed, nothing to seed.
            var guardState = _serviceControl.GetState(GuardServiceName);
            // Nothing is written while the guard service is absent, so the seed is never left
            // behind for a guard that isn't there.
            if (guardState == ServiceState.NotInstalled)
            {
                return GuardSeedOutcome.NoGuardInstalled;
            }

            // Already sealed — by us on an earlier restart, or by the guard itself at its
            // first-run enrollment. The guard owns the credential from here.
            var storePath = Path.Combine(_guardRoot, EnrollmentStoreFileName);
            // The sealed store is checked before reading settings, so an enrolled guard never
            // causes the agent key to be decrypted or written again.
            if (File.Exists(storePath))
            {
                return GuardSeedOutcome.AlreadyEnrolled;
            }

            // Missing settings, or a blank URL, VM id or key, counts as incomplete rather than
            // failed, so nothing is logged and the next heartbeat simply rechecks.
            if (!TryReadAgentEnrollment(out var apiBase, out var vmId, out var agentKey))
            {
                return GuardSeedOutcome.EnrollmentIncomplete;
            }

            // The guard requires a GUID VM id — a file it can never import is not worth writing.
            if (!Guid.TryParse(vmId, out var vmGuid) || vmGuid == Guid.Empty)
            {
                _logger.LogWarning(
                    "Guard enrollment seed skipped: VmId '{VmId}' is not a GUID, and the guard would reject it.", vmId);
                return GuardSeedOutcome.EnrollmentIncomplete;
            }

            var seedPath = Path.Combine(_guardRoot, SeedFileName);
            // The GUID is re-formatted in the lower-case "D" form and the URL is trimmed.
            // Equivalent settings therefore produce byte-identical payloads for the comparison
            // below.
            var payload = JsonSerializer.Serialize(new GuardEnrollmentSeed(apiBase.Trim(), vmGuid.ToString(), agentKey));

            // Idempotent across our own restarts: an identical seed already on disk means
            // nothing changed and the guard is (re)trying to import exactly this.
            if (File.Exists(seedPath) && string.Equals(SafeRead(seedPath), payload, StringComparison.Ordinal))
            {
                // Skipping here avoids restarting the guard on every heartbeat while it still
                // holds an identical seed it has not yet imported.
                return GuardSeedOutcome.SeedAlreadyPending;
            }

            Directory.CreateDirectory(_guardRoot);
            // The seed is written before the guard is started, so the guard finds it on startup.
            _writeRestricted(seedPath, payload);

            // A running guard must be restarted to pick up the seed. A stopped one is only
            // started.
            var restarted = guardState == ServiceState.Running
                ? _serviceControl.TryRestart(GuardServiceName)
                : _serviceControl.TryStart(GuardServiceName);

            if (restarted)
            {
                _logger.LogInformation(
                    "GitHub Guard was not enrolled with the platform; wrote its enrollment seed for VM {VmId} and restarted it.", vmGuid);
            }
            else
            {
                _logger.LogWarning(
                    "Wrote the GitHub Guard enrollment seed for VM {VmId}, but could not restart the guard; it will import the seed at its next start.", vmGuid);
            }

            // A failed restart still counts as seeded, since the file is in place. A later
            // heartbeat sees the same payload and returns SeedAlreadyPending instead of writing it
            // again.
            return GuardSeedOutcome.Seeded;
        }
        catch (Exception ex)
        {
            // Any exception, including malformed settings JSON, a decryption error or an ACL write
            // error, is turned into Failed so that Seed never throws.
            _logger.LogWarning(ex, "Could not seed the GitHub Guard's platform enrollment; will retry.");
            return GuardSeedOutcome.Failed;
        }
    }

    /// <summary>
    /// Reads the platform URL, VM id, and REAL agent key from the Agent section of the live
    /// settings file.
    /// </summary>
    private bool TryReadAgentEnrollment(out string apiBase, out string vmId, out string agentKey)
    {
        apiBase = vmId = agentKey = string.Empty;
        if (!File.Exists(_settingsPath))
        {
            return false;
        }

        // A non-object "Agent" node makes AsObject throw. That failure surfaces in SeedOnce's
        // catch as Failed.
        var agentSection = JsonNode.Parse(File.ReadAllText(_settingsPath))?["Agent"]?.AsObject();
        var baseUrl = agentSection?["ApiBase"]?.GetValue<string>();
        var id = agentSection?["VmId"]?.GetValue<string>();
        var key = agentSection?["AgentKey"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // The key may be stored protected or as plain text. Either way the seed carries the
        // plaintext key.
        agentKey = SecretProtector.IsProtected(key) ? SecretProtector.Unprotect(key) : key;
        apiBase = baseUrl;
        vmId = id;
        // A key that decrypts to blank is treated like a missing one.
        return !string.IsNullOrWhiteSpace(agentKey);
    }

    private static string? SafeRead(string path)
    {
        try
        {
            // Any read failure gives null, which never equals the payload, so the seed is
            // rewritten.
            return File.ReadAllText(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the file readable and writable by SYSTEM and Administrators only, with
    /// inheritance switched off.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void WriteSystemAndAdministratorsOnly(string path, string contents)
    {
        var rules = new FileSecurity();
        // Protection with no preserved inherited rules leaves exactly the two explicit entries
        // below.
        rules.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        rules.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, AccessControlType.Allow));
        rules.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl, AccessControlType.Allow));

        try
        {
            // The rules are applied at creation.
            using var stream = new FileInfo(path).Create(
                FileMode.Create, FileSystemRights.CreateFiles | FileSystemRights.WriteAttributes,
                FileShare.None, 4096, FileOptions.None, rules);
            // No BOM is written, so the file content is exactly the serialized JSON.
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            // Best-effort cleanup, never the original failure.
            try { File.Delete(path); } catch { }
            // The rethrow keeps the original exception, not any failure from the delete.
            throw;
        }
    }

    private sealed record GuardEnrollmentSeed(
        [property: JsonPropertyName("baseUrl")] string BaseUrl,
        [property: JsonPropertyName("virtualMachineId")] string VirtualMachineId,
        [property: JsonPropertyName("agentKey")] string AgentKey);
}
