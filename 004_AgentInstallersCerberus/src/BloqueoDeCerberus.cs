/*
 * Carries one address string together with the time up to which it applies.
 */
namespace Agent.Installers.Cerberus;

public sealed record BloqueoDeCerberus(string Direccion, DateTimeOffset Hasta);
