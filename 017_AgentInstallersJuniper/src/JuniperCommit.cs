namespace Agent.Installers.Juniper;

using ControlPlane.Core.Contracts;

/// <summary>
/// La lectura de qué le contestó el equipo al `commit and-quit` con el que se activa el
/// cambio de J-Web. Un commit que no sale en limpio no se da por perdido sin mirar: lo
/// concluyente es si J-Web quedó apuntando al certificado del sitio.
/// </summary>
public static class JuniperCommit
{
    /// <summary>La clasificación de lo que contestó el equipo al commit de la línea de J-Web.</summary>
    public enum Desenlace
    {
        /// <summary>«commit complete» sin líneas de error: J-Web usa el certificado nuevo.</summary>
        Confirmado,

        /// <summary>
        /// El equipo no dejó commitear: la configuración candidata está tomada o tiene
        /// cambios sin commitear de otro administrador.
        /// </summary>
        ConfiguracionTomada,

        /// <summary>
        /// No hubo salida o el equipo no contestó «commit complete».
        /// </summary>
        Fallido,

        /// <summary>
        /// <c>commit complete</c> pero con líneas de error: manda si J-Web quedó apuntando al
        /// certificado nuevo.
        /// </summary>
        CompletoConErrores,
    }

    /// <summary>
    /// Las frases de error con las que no se puede commitear una configuración candidata
    /// tomada o con cambios sin commitear.
    /// </summary>
    private static readonly string[] Tomada =
    [
        "configuration database locked",
        "configuration database is locked",
        "shared configuration database modified",
        "uncommitted changes made since",
    ];

    /// <summary>Si la línea es un error del equipo.</summary>
    private static bool EsError(string linea)
        => linea.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
           || linea.StartsWith("syntax error", StringComparison.OrdinalIgnoreCase)
           || linea.StartsWith("unknown command", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Qué pasó al activarse el cambio de J-Web, mirado línea por línea: si llegó
    /// «commit complete» y no quedó ninguna línea de error, el equipo aplicó el commit.
    /// </summary>
    public static Desenlace De(string? salida)
    {
        // Sin salida de la línea de commit el equipo no respondió.
        if (string.IsNullOrWhiteSpace(salida))
            return Desenlace.Fallido;

        // Lines are trimmed first, so the prompt echoes and indentation do not stop an exact
        // "commit complete" match.
        var lineas = salida.Split('\n').Select(linea => linea.Trim()).ToList();
        var errores = lineas.Where(EsError).ToList();

        // A locked configuration is checked before "commit complete", so it wins even when both
        // appear.
        if (errores.Any(error => Tomada.Any(frase => error.Contains(frase, StringComparison.OrdinalIgnoreCase))))
            return Desenlace.ConfiguracionTomada;

        // Error lines without "commit complete" count as Fallido, not as CompletoConErrores.
        if (!lineas.Any(linea => linea.Equals("commit complete", StringComparison.OrdinalIgnoreCase)))
            return Desenlace.Fallido;

        return errores.Count <= 0 ? Desenlace.Confirmado : Desenlace.CompletoConErrores;
    }

    /// <summary>
    /// La guarda del cierre del alta de J-Web: un commit confirmado pasa; uno completo con
    /// errores pasa sólo si J-Web quedó apuntando al certificado; todo lo demás falla.
    /// </summary>
    public static async Task ExigirAsync(
        string host,
        string? salida,
        Func<CancellationToken, Task<bool>> jwebApunta,
        CancellationToken ct)
    {
        var desenlace = De(salida);
        if (desenlace == Desenlace.Confirmado)
            return;

        if (desenlace == Desenlace.ConfiguracionTomada)
            throw new TargetOperationFailedException("juniper-candidate-locked",
                $"El Junos '{host}' no dejó commitear: la configuración candidata está tomada o tiene cambios sin " +
                $"commitear de otro administrador. {JuniperCliClient.Recortar(salida)}");

        // Con «commit complete» delante, la guarda concluye en J-Web.
        if (desenlace == Desenlace.CompletoConErrores && await jwebApunta(ct))
            return;

        var motivo = desenlace == Desenlace.CompletoConErrores
            ? "contestó «commit complete» con líneas de error y J-Web no quedó apuntando al certificado"
            : "rechazó o no confirmó el commit de la línea de J-Web";

        // The message states the certificate is still in the PKI, because the load happened before
        // this commit.
        throw new TargetOperationFailedException("juniper-commit-not-confirmed",
            $"El Junos '{host}' {motivo}; el certificado quedó cargado en el PKI. {JuniperCliClient.Recortar(salida)}");
    }
}
