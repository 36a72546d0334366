namespace Agent.Installers.F5;

/// <summary>Un perfil client-ssl del BIG-IP, con su servername por defecto (el SNI de vinculación).</summary>
public sealed record F5Profile(string Name, string ServerName, bool SniDefault);
