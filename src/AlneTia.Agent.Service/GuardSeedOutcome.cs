namespace AlneTia.Agent.Service;

/// <summary>What one heartbeat's guard enrollment seeding attempt came to.</summary>
public enum GuardSeedOutcome
{
    NoGuardInstalled,
    AlreadyEnrolled,
    EnrollmentIncomplete,
    SeedAlreadyPending,
    Seeded,
    Failed,
}
