namespace Agent.Installers.Sophos;

/// <summary>
/// Usuario y contraseña del XML API.
/// </summary>
public sealed record SophosCredencial(string Usuario, string Contrasena);
