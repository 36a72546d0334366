using System.Collections.Generic;

namespace Agent.Installers.F5;

/// <summary>Un virtual server y los nombres de los perfiles SSL que tiene colgados.</summary>
public sealed record F5VirtualServer(string Name, IReadOnlyList<string> Profiles, int? Port = null);
