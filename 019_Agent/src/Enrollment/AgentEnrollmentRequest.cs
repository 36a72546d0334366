namespace Agent.Enrollment;

/// <summary>One enrollment: the parsed <c>enroll</c> options plus the token read from standard input.</summary>
public sealed record AgentEnrollmentRequest(Uri GatewayUrl, string AgentName, string Token, string? VaultDirectory, string ConfigurationPath, bool DevTrustServer);
