/*
 * Agent command record with a mode, one relay and an optional relay list that defaults to null.
 */
using ControlPlane.Core.Security;
using System.Collections.Generic;

namespace ControlPlane.Core.Commands;

public sealed record SetTransportCommand(
    string Mode,
    AgentRelayTarget Relay,
    IReadOnlyList<AgentRelayTarget>? Relays = null
) : AgentCommand { }
