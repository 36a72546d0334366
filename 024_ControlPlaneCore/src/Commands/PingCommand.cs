/*
 * Agent command record that adds no parameters of its own.
 */
namespace ControlPlane.Core.Commands;

public sealed record PingCommand() : AgentCommand { }
