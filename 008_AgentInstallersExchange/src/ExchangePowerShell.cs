using System.Text;

namespace Agent.Installers.Exchange;

/// <summary>
/// Scripts para ejecutar en el servidor Exchange por el executor ya conectado. El PFX viaja en
/// base64 y Import-ExchangeCertificate lo recibe como -FileData: nunca existe una ruta de archivo
/// del lado del servidor. Los valores de texto viajan en base64 y se decodifican con De64.
/// </summary>
public static class ExchangePowerShell
{
    public const string SnapInCarga = "CARGA";
    public const string SnapInSinCmdlet = "no-cmdlet";
    public const string MarcaHabilitada = "HABILITADA=";
    public const string MarcaHuella = "HUELLA=";
    public const string MarcaYaEstaba = "YA-ESTABA=";
    public const string Si = "si";
    public const string No = "no";

    // Base64 y no interpolación: los valores nunca se mezclan con el texto del script.
    private const string Base =
        "$ErrorActionPreference = 'Stop'\r\n" +
        "function De64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }";

    private static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

    /// <summary>
    /// A null or blank load command yields only the base preamble; otherwise the trimmed command
    /// follows it on its own line.
    /// </summary>
    private static string Preambulo(string? snapInLoadCommand) => string.IsNullOrWhiteSpace(snapInLoadCommand) ? Base
        : Base + "\n" + snapInLoadCommand.Trim();

    /// <summary>
    /// Import and enable run in one script under ErrorActionPreference Stop, so a failed import
    /// never reaches Enable-ExchangeCertificate and no marked thumbprint is printed.
    /// </summary>
    public static string ImportAndEnable(byte[] pfxBytes, string pfxPassword,
        IReadOnlyList<string> services, string? snapInLoadCommand) =>
        $"{Preambulo(snapInLoadCommand)}" +
        $"\r\n$bytes = [Convert]::FromBase64String('{Convert.ToBase64String(pfxBytes)}')" +
        $"\r\n$clave = De64 '{B64(pfxPassword)}'" +
        $"\r\n$servicios = De64 '{B64(string.Join(",", services))}'" +
        $"\r\n$cert = Import-ExchangeCertificate -FileData $bytes -Password (ConvertTo-SecureString $clave -AsPlainText -Force)" +
        "\r\nEnable-ExchangeCertificate -Thumbprint $cert.Thumbprint -Services $servicios -Force" +
        // El thumbprint se devuelve marcado: InterpretarHuella lo separa de lo que el
        // Management Shell haya impreso antes.
        $"\r\n'{MarcaHuella}' + $cert.Thumbprint";

    /// <summary>La huella que verdaderamente importaron, reconocida por su renglón marcado.</summary>
    public static string InterpretarHuella(string salida)
    {
        var huella = ValorDe(salida, MarcaHuella);
        // A marker line with nothing after it counts the same as no marker at all.
        if (huella is null or { Length: 0 })
            throw new InvalidOperationException(
                "El import del certificado en el Exchange no devolvió ningún thumbprint marcado. La salida del script no se toma como huella: el preámbulo que carga el Management Shell puede imprimir un banner y quedaría guardado como si fuera el certificado desplegado.");
        return huella;
    }

    /// <summary>
    /// El estado del servidor ANTES del despliegue, para el respaldo: qué certificado tiene
    /// habilitado el servicio y si el certificado entrante ya estaba en el almacén. El campo
    /// Services de cada certificado se compara por contenido, separado por comas.
    /// </summary>
    public static string LeerEstadoPrevio(string service, string huellaAImportar,
        string? snapInLoadCommand) =>
        $"{Preambulo(snapInLoadCommand)}" +
        $"\r\n$svc = De64 '{B64(service)}'" +
        $"\r\n$huella = De64 '{B64(huellaAImportar)}'" +
        "\r\n$todos = @(Get-ExchangeCertificate)" +
        "\r\n$c = $todos | Where-Object { (($_.Services -split ',') | ForEach-Object { $_.Trim() }) -contains $svc } | Select-Object -First 1" +
        $"\r\n'{MarcaHabilitada}' + $(if ($c) {{ $c.Thumbprint }} else {{ '' }})" +
        $"\r\n'{MarcaYaEstaba}' + $(if ($huella -and ($todos | Where-Object {{ $_.Thumbprint -eq $huella }})) {{ '{Si}' }} else {{ '{No}' }})";

    /// <summary>El estado previo leído de los renglones marcados.</summary>
    public static EstadoPrevioExchange InterpretarEstadoPrevio(string salida)
    {
        // Both markers must be present; a missing one throws instead of guessing, while an empty
        // HABILITADA value means no certificate had the service.
        var habilitada = ValorDe(salida, MarcaHabilitada)
            ?? throw new InvalidOperationException("El Exchange no contestó qué certificado tiene habilitado; el respaldo no puede afirmarlo.");
        var ya = ValorDe(salida, MarcaYaEstaba)
            ?? throw new InvalidOperationException("El Exchange no contestó si el certificado ya estaba en el almacén; el respaldo no puede afirmarlo.");
        return new EstadoPrevioExchange(
            HuellaHabilitada: habilitada.Length == 0 ? null : habilitada,
            YaEstabaEnAlmacen: string.Equals(ya, Si, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>La primera línea que arranca con la marca, separada de lo que el Management Shell escribió antes.</summary>
    private static string? ValorDe(string salida, string marca)
    {
        // Splitting on '\n' and trimming also drops a trailing '\r' from CRLF output; the first
        // matching line wins, later ones are ignored.
        foreach (var renglon in salida.Split('\n'))
        {
            var v = renglon.Trim();
            if (v.StartsWith(marca, StringComparison.Ordinal)) return v[marca.Length..].Trim();
        }
        return null;
    }

    /// <summary>El reverso: rehabilita el certificado previo en los servicios y quita el importado.</summary>
    public static string RehabilitarYQuitar(string? huellaARehabilitar,
        string? huellaAQuitar, IReadOnlyList<string> services, string? snapInLoadCommand)
    {
        var b = new StringBuilder(Preambulo(snapInLoadCommand));
        // Each step is optional: with no previous thumbprint nothing is re-enabled, with none to
        // remove nothing is deleted, and with both empty the script is only the preamble.
        if (!string.IsNullOrEmpty(huellaARehabilitar))
        {
            b.Append($"\n$rehabilitar = De64 '{B64(huellaARehabilitar)}'");
            b.Append($"\n$servicios = De64 '{B64(string.Join(",", services))}'");
            b.Append("\nEnable-ExchangeCertificate -Thumbprint $rehabilitar -Services $servicios -Force");
        }
        // Re-enabling comes before removal so the services are moved off the imported certificate
        // before it is deleted.
        if (!string.IsNullOrEmpty(huellaAQuitar))
        {
            b.Append($"\n$quitar = De64 '{B64(huellaAQuitar)}'");
            b.Append("\nRemove-ExchangeCertificate -Thumbprint $quitar -Confirm:$false");
        }
        return b.ToString();
    }

    /// <summary>
    /// No snap-in is loaded because restarting W3SVC needs no Exchange cmdlets.
    /// </summary>
    public static string RestartIis() => $"{Preambulo(null)}\r\nRestart-Service -Name W3SVC -Force";

    /// <summary>
    /// Prueba del snap-in de Exchange con la cadena de carga dada, no interactiva. Distingue
    /// tres resultados: la carga funcionó y el cmdlet está disponible, la carga no falló pero
    /// el cmdlet no apareció, o la carga falló (con el tipo y el mensaje de la excepción).
    /// </summary>
    public static string ProbarSnapIn(string camino) =>
        "$ErrorActionPreference = 'Continue'; try { " + camino + "; " +
        $"if (Get-Command Get-ExchangeCertificate -ErrorAction SilentlyContinue) {{ '{SnapInCarga}' }} else {{ '{SnapInSinCmdlet}' }} }} catch {{ 'falla: ' + $_.Exception.GetType().FullName + ' :: ' + $_.Exception.Message }}";
}
