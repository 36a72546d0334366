/*
 * Record deriving from AgentCommand that adds one TargetBinding parameter.
 */
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands;

public sealed record DiscoverTargetCommand(TargetBinding Binding) : AgentCommand { }
