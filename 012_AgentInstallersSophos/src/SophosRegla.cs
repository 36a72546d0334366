namespace Agent.Installers.Sophos;

/// <summary>
/// Una entrada de la lista de reglas del firewall.
/// </summary>
/// <param name="Nombre">Nombre de la regla.</param>
/// <param name="EsWaf">Regla del WAF frente a regla de firewall.</param>
/// <param name="Https">¿Escucha por HTTPS?</param>
/// <param name="Certificado">Certificado que tiene la regla.</param>
/// <param name="Puerto">Puerto al que escucha la regla.</param>
/// <param name="Dominios">Dominios de la regla.</param>
/// <param name="Xml">El elemento tal como lo devolvió el firewall.</param>
public sealed record SophosRegla(
    string Nombre,
    bool EsWaf,
    bool Https,
    string? Certificado,
    int? Puerto,
    IReadOnlyList<string> Dominios,
    string Xml);
