using System;
using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Commands;

/// <summary>
/// VM enumeration, scoped to the requesting connection.
/// </summary>
public sealed record EnumerateVmsCommand(
    string TypeCode,
    string ConnectionName
) : AgentCommand { }
