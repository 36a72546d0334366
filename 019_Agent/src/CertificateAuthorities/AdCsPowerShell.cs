using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.CertificateAuthorities;

/// <summary>
/// Los guiones que la CA interna corre en un Windows del dominio por WinRM: <c>certreq -submit</c> para emitir,
/// <c>certutil -revoke</c> y <c>certutil -ping</c>. Cada guion devuelve, marcados, el código de salida de la
/// herramienta y su salida en base64 (y al emitir, el certificado y la cadena que la CA devolvió).
/// </summary>
public static class AdCsPowerShell
{
    public const string MarcaCodigo = "ORBIT-ADCS-CODIGO=";
    public const string MarcaSalida = "ORBIT-ADCS-SALIDA=";
    public const string MarcaHoja = "ORBIT-ADCS-HOJA=";
    public const string MarcaCadena = "ORBIT-ADCS-CADENA=";

    // Con 'Stop', Windows PowerShell 5.1 corta en la primera línea de stderr de certreq/certutil (2>&1).
    private const string Cabecera = "$ErrorActionPreference = 'Continue'\r\n";

    private const string Devolver =
        "$codigo = $LASTEXITCODE\r\n" +
        "Write-Output ('" + MarcaCodigo + "' + $codigo)\r\n" +
        "Write-Output ('" + MarcaSalida + "' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$salida)))\r\n";

    /// <summary>
    /// Emite el pedido PKCS#10 (<paramref name="csrBase64"/>, DER en base64) en la CA <paramref name="caConfig"/>
    /// (<c>host\nombre de la CA</c>) con la plantilla <paramref name="plantilla"/>.
    /// </summary>
    public static string Emitir(string caConfig, string plantilla, string csrBase64) =>
        Cabecera +
        $"$config = {PowerShellDeWindows.Literal(caConfig)}\r\n" +
        $"$plantilla = {PowerShellDeWindows.Literal("CertificateTemplate:" + plantilla)}\r\n" +
        $"$csr64 = {PowerShellDeWindows.Literal(csrBase64)}\r\n" +
        "$dir = Join-Path $env:TEMP ('orbit-adcs-' + [guid]::NewGuid().ToString('N'))\r\n" +
        "New-Item -ItemType Directory -Path $dir | Out-Null\r\n" +
        "try {\r\n" +
        "  $req = Join-Path $dir 'req.csr'; $cer = Join-Path $dir 'cert.cer'; $p7b = Join-Path $dir 'chain.p7b'; $rsp = Join-Path $dir 'cert.rsp'\r\n" +
        "  [IO.File]::WriteAllText($req, \"-----BEGIN NEW CERTIFICATE REQUEST-----`r`n$csr64`r`n-----END NEW CERTIFICATE REQUEST-----`r`n\")\r\n" +
        "  $salida = & certreq.exe -q -submit -config $config -attrib $plantilla $req $cer $p7b $rsp 2>&1 | Out-String\r\n" +
        Devolver +
        "  if ($codigo -eq 0 -and (Test-Path -LiteralPath $cer)) {\r\n" +
        "    $hoja = New-Object Security.Cryptography.X509Certificates.X509Certificate2 -ArgumentList $cer\r\n" +
        "    Write-Output ('" + MarcaHoja + "' + [Convert]::ToBase64String($hoja.RawData))\r\n" +
        "    if (Test-Path -LiteralPath $p7b) {\r\n" +
        "      $cadena = New-Object Security.Cryptography.X509Certificates.X509Certificate2Collection\r\n" +
        "      $cadena.Import($p7b)\r\n" +
        "      foreach ($c in $cadena) { Write-Output ('" + MarcaCadena + "' + [Convert]::ToBase64String($c.RawData)) }\r\n" +
        "    }\r\n" +
        "  }\r\n" +
        "} finally { Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue }\r\n" +
        "exit 0";

    /// <summary>Revoca en la CA el certificado de número de serie <paramref name="serie"/> (hexadecimal) por <paramref name="motivo"/> (CRLReason).</summary>
    public static string Revocar(string caConfig, string serie, int motivo) =>
        Cabecera +
        $"$config = {PowerShellDeWindows.Literal(caConfig)}\r\n" +
        $"$serie = {PowerShellDeWindows.Literal(serie)}\r\n" +
        $"$salida = & certutil.exe -config $config -revoke $serie {motivo.ToString(CultureInfo.InvariantCulture)} 2>&1 | Out-String\r\n" +
        Devolver +
        "exit 0";

    /// <summary>Pregunta a la CA si su interfaz de pedidos atiende.</summary>
    public static string Sondear(string caConfig) =>
        Cabecera +
        $"$config = {PowerShellDeWindows.Literal(caConfig)}\r\n" +
        "$salida = & certutil.exe -config $config -ping 2>&1 | Out-String\r\n" +
        Devolver +
        "exit 0";

    /// <summary>Lo que devolvió el guion; falla si no llegó a correr la herramienta.</summary>
    public static RespuestaDeAdCs Leer(RemoteCommandResult resultado)
    {
        string? codigo = null, salida = null, hoja = null;
        var cadena = new List<string>();
        foreach (var crudo in resultado.StandardOutput.Split('\n'))
        {
            var linea = crudo.Trim();
            if (linea.StartsWith(MarcaCodigo, StringComparison.Ordinal)) codigo = linea[MarcaCodigo.Length..];
            else if (linea.StartsWith(MarcaSalida, StringComparison.Ordinal))
                salida = Encoding.UTF8.GetString(Convert.FromBase64String(linea[MarcaSalida.Length..]));
            else if (linea.StartsWith(MarcaHoja, StringComparison.Ordinal)) hoja = linea[MarcaHoja.Length..];
            else if (linea.StartsWith(MarcaCadena, StringComparison.Ordinal)) cadena.Add(linea[MarcaCadena.Length..]);
        }
        if (resultado.ExitCode != 0 || !int.TryParse(codigo, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) || salida is null)
            throw new InvalidOperationException(
                $"El Windows de la CA no corrió la herramienta de AD CS (exit {resultado.ExitCode}): " +
                AdCsRespuestaParaElLog.Recortar(resultado.StandardError));
        return new RespuestaDeAdCs(n, salida, hoja, cadena);
    }
}

/// <summary>
/// Lo que contestó <c>certreq</c>/<c>certutil</c>: su código de salida, su salida, y al emitir el certificado y la
/// cadena (DER en base64).
/// </summary>
public sealed record RespuestaDeAdCs(int Codigo, string Salida, string? Hoja, IReadOnlyList<string> Cadena)
{
    public const string Inalcanzable = "ADCS_CA_UNREACHABLE";
    public const string AccesoDenegado = "ADCS_ACCESS_DENIED";
    public const string PlantillaDenegada = "ADCS_TEMPLATE_DENIED";
    public const string PlantillaNoAdmitida = "ADCS_TEMPLATE_UNSUPPORTED";
    public const string SerieDesconocida = "ADCS_SERIAL_NOT_FOUND";
    public const string Pendiente = "ADCS_REQUEST_PENDING";
    public const string Fallo = "ADCS_COMMAND_FAILED";

    /// <summary>
    /// El HRESULT que nombra la herramienta (<c>0x800706ba</c>), en mayúsculas tras el 0x; si no nombra ninguno y
    /// salió con error, su código de salida (que es el HRESULT).
    /// </summary>
    public string? HResult
    {
        get
        {
            var nombrado = Regex.Match(Salida, @"0x([0-9A-Fa-f]{8})\b");
            if (nombrado.Success) return "0x" + nombrado.Groups[1].Value.ToUpperInvariant();
            return Codigo == 0 ? null : "0x" + Codigo.ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>El número de pedido que la CA le dio (<c>RequestId: 12</c>), si lo dijo.</summary>
    public string? RequestId => Regex.Match(Salida, @"RequestId:\s*""?(\d+)") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>null si la herramienta terminó bien; si no, el código de la falla según su HRESULT.</summary>
    public string? CodigoDeFalla => Codigo == 0 ? null : Clasificar(HResult);

    /// <summary>El código de la falla de un HRESULT: la CA no contesta, acceso, plantilla, serie desconocida, o el genérico.</summary>
    public static string Clasificar(string? hresult) => hresult switch
    {
        "0x800706BA" or "0x800706BE" or "0x80070002" => Inalcanzable,   // RPC_S_SERVER_UNAVAILABLE, RPC_S_CALL_FAILED, la CA no existe
        "0x80070005" => AccesoDenegado,
        "0x80094012" => PlantillaDenegada,                               // CERTSRV_E_TEMPLATE_DENIED
        "0x80094800" => PlantillaNoAdmitida,                             // CERTSRV_E_UNSUPPORTED_CERT_TYPE
        "0x80092004" => SerieDesconocida,                                // CRYPT_E_NOT_FOUND
        _ => Fallo,
    };
}
