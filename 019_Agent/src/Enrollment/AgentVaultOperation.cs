/*
 * Names the operations that can be requested against the agent's vault.
 */
namespace Agent.Enrollment;

public enum AgentVaultOperation
{
    Rotate = 0,
    Erase = 1,
    Reseal = 2,
    Verify = 3,
}
