/*
 * Reports whether runtime configuration recovery was not needed, succeeded, or found the backup
 * unusable.
 */
namespace Agent.Transport;

public enum RuntimeConfigurationRecovery
{
    NotNeeded = 0,
    Restored = 1,
    BackupUnusable = 2,
}
