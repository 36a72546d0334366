namespace Agent.Installers.Generic;

/// <summary>
/// La conexión opaca del destino Generic, guardada en el vault bajo <c>generic-conn:{SiteName}</c>:
/// el script del cliente, sus argumentos y el directorio donde corre (JSON sin distinguir mayúsculas).
/// </summary>
public sealed record GenericScriptConnection(string Command, IReadOnlyList<string>? Args = null, string? WorkingDirectory = null);
