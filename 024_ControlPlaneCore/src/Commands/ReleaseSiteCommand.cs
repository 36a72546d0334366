/*
 * Agent command record that adds one TargetBinding parameter.
 */
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands;

public sealed record ReleaseSiteCommand(TargetBinding Binding) : AgentCommand { }
