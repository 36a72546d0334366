namespace Agent.Installers.SqlServer;

/// <summary>
/// Lo que el motor de SQL Server tiene declarado para hablar por la red: el estado que un despliegue
/// puede corregir.
/// </summary>
/// <remarks>
/// El protocolo TCP y los puertos se leen del registro de la instancia (<c>SuperSocketNetLib\Tcp</c> y
/// <c>Tcp\IPAll</c>), aunque el servidor esté apagado. El firewall no se inspecciona.
/// </remarks>
/// <param name="TcpHabilitado"><c>true</c> si el servicio TCP está habilitado para la instancia.</param>
/// <param name="PuertoFijo">El puerto TCP fijo configurado (<c>TcpPort</c>), o <c>null</c> si no hay.</param>
/// <param name="PuertoDinamico">
/// <c>true</c> si la instancia escucha en TCP <b>dinámico</b>. Con puerto dinámico no hay una regla de
/// firewall fija que añadir, así que la condición de “abierto” sencillamente no aplica.
/// </param>
/// <param name="FirewallAbierto">
/// Hoy asumido <c>true</c>: el firewall no se lee, así que esta condición no hace fallar ningún
/// despliegue.
/// </param>
public sealed record EstadoDeRed(
    bool TcpHabilitado,
    int? PuertoFijo,
    bool PuertoDinamico,
    bool FirewallAbierto);

/// <summary>
/// Los tokens de cambio <b>exclusivos de SQL Server</b> y los faltantes que se derivan del estado de
/// red leído.
/// </summary>
public static class SqlServerCambioTokens
{
    /// <summary>TCP habilitado en el registro.</summary>
    public const string TcpHabilitado = "sqlserver-tcp-enabled";

    /// <summary>Puerto TCP habilitado en el firewall del servidor.</summary>
    public const string FirewallAbierto = "sqlserver-firewall-opened";

    /// <summary>ACE de lectura sobre la clave privada del certificado TLS para la cuenta de servicio.</summary>
    public const string ClavePrivadaLegible = "sqlserver-privatekey-ace-granted";

    /// <summary>
    /// Los faltantes del estado leído, en orden <b>fijo</b>: primero TCP, después firewall.
    /// </summary>
    public static IReadOnlyList<string> LoQueFalta(EstadoDeRed estado)
    {
        var faltan = new List<string>(2);

        // The TCP token is added before the firewall token; SufijoDeFaltas and callers rely on
        // this fixed order.
        if (!estado.TcpHabilitado) faltan.Add(TcpHabilitado);

        // Con puerto dinámico no hay regla que abrir: el firewall no se menciona.
        if (!estado.FirewallAbierto && !estado.PuertoDinamico && estado.PuertoFijo is > 0)
        {
            // The firewall token also needs a fixed port above zero. With PuertoFijo null or 0
            // there is no port for a rule, so nothing is reported.
            faltan.Add(FirewallAbierto);
        }

        // At most two entries. An empty list means nothing is missing.
        return faltan;
    }

    /// <summary>
    /// El sufijo <c>Tcp</c> · <c>Firewall</c> que corresponde a los faltantes de
    /// <paramref name="faltan"/>, en el orden fijo de <see cref="LoQueFalta"/>.
    /// </summary>
    public static string SufijoDeFaltas(IReadOnlyList<string> faltan)
    {
        ArgumentNullException.ThrowIfNull(faltan);

        // The order of the parts is fixed (Tcp, then Firewall) whatever the order of faltan. Other
        // tokens, such as ClavePrivadaLegible, add nothing. Both missing gives "TcpFirewall"; none
        // gives an empty string.
        var partes = new List<string>(2);
        if (faltan.Contains(TcpHabilitado)) partes.Add("Tcp");
        if (faltan.Contains(FirewallAbierto)) partes.Add("Firewall");
        return string.Concat(partes);
    }

    /// <summary>
    /// Los cambios que faltaban en <paramref name="previo"/> y ya no faltan en <paramref name="actual"/>,
    /// es decir, los que se alcanzaron entre las dos lecturas.
    /// </summary>
    /// <remarks>
    /// Pura: comprueba la diferencia entre dos estados ya leídos, sin ejecutar nada.
    /// </remarks>
    public static IReadOnlyList<string> CambiosEntre(EstadoDeRed previo, EstadoDeRed actual)
    {
        var faltaTodavia = LoQueFalta(actual);
        // Keeps previo's order. If previo lacks TCP and firewall and actual lacks only firewall,
        // the result is ["sqlserver-tcp-enabled"]. Tokens missing only in actual are not reported.
        return LoQueFalta(previo).Where(token => !faltaTodavia.Contains(token)).ToArray();
    }

    /// <summary>El vocabulario completo de tokens de cambio de SQL Server.</summary>
    public static IReadOnlyList<string> Vocabulario { get; } =
    [
        TcpHabilitado,
        FirewallAbierto,
        ClavePrivadaLegible,
    ];
}
