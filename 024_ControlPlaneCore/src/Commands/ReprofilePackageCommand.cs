/*
 * Agent command record pairing a package descriptor with an optional, init-only activation plan.
 */
namespace ControlPlane.Core.Commands;

public sealed record ReprofilePackageCommand(
    ReprofilePackageDescriptor Package
) : AgentCommand
{
    public ReprofileActivationPlan? Activation { get; init; }
}
