namespace Agent;

/// <summary>Transport modes the agent can use to reach the control plane.</summary>
public static class AgentTransportModes
{
    /// <summary>
    /// Each value equals its field name, so serialized modes read as the names.
    /// </summary>
    public const string DirectMtls = "DirectMtls";
    public const string OrbitRelay = "OrbitRelay";
}
