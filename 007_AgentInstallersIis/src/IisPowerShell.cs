using System.Text;

namespace Agent.Installers.Iis;

/// <summary>
/// Generates the PowerShell scripts the executor runs to work with IIS: binding a
/// certificate and reading what is really there.
///
/// All variable data travels as Base64, never interpolated as plain text into the script.
/// A site name, a password or a pfx with unusual characters cannot break out of its
/// literal or inject commands.
/// </summary>
public static class IisPowerShell
{
    /// <summary>Bindings are reported as <c>BINDING B64(site)|B64(host)|port|sni|B64(ip)|thumbprint</c>.</summary>
    public const string BindingMarker = "BINDING ";

    /// <summary>
    /// Exit codes the generated scripts return so the caller can tell a missing binding, site, IIS
    /// install or SNI support apart from a script failure; the Preamble hardcodes 67 and the Bind
    /// script checks for 'Sni' by name, so changing these values means changing the script text
    /// too.
    /// </summary>
    public const int ExitSinBinding = 66;
    public const int ExitSinSitio = 65;
    public const int ExitSinIis = 67;
    public const int ExitSinSni = 68;

    /// <summary>
    /// Every script starts with this block: any error stops the script with a non-zero exit, IIS is
    /// detected before ServerManager is created, and De64, A64 and Bytes are defined for the script
    /// bodies to use.
    /// </summary>
    private const string Preamble = """
        $ErrorActionPreference = 'Stop'
        if (-not (Test-Path "$env:windir\system32\inetsrv\Microsoft.Web.Administration.dll")) { exit 67 }
        Add-Type -Path "$env:windir\system32\inetsrv\Microsoft.Web.Administration.dll"
        $sm = New-Object Microsoft.Web.Administration.ServerManager
        function De64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }
        function A64([string]$s) { [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($s)) }
        function Bytes([string]$hex) {
          $b = [byte[]]::new($hex.Length / 2)
          for ($i = 0; $i -lt $b.Length; $i++) { $b[$i] = [Convert]::ToByte($hex.Substring($i * 2, 2), 16) }
          ,$b
        }
        """;

    /// <summary>
    /// Null becomes an empty string, so a missing argument reaches the script as '' and decodes to
    /// an empty value instead of breaking the literal; Base64 output has no quote characters, so it
    /// can sit inside a single-quoted literal.
    /// </summary>
    private static string B64(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

    /// <summary>
    /// Lista los bindings HTTPS como
    /// <c>BINDING B64(sitio)|B64(host)|puerto|sni|B64(ip)|huella</c>.
    /// La huella va en hex, o vacía si el binding no tiene certificado.
    /// </summary>
    public static string EnumerateHttpsBindings() =>
        Preamble + """

        foreach ($site in $sm.Sites) {
          foreach ($b in $site.Bindings) {
            if ($b.Protocol -eq 'https' -and $b.EndPoint) {
              $sni = if (([int]$b.SslFlags -band 1) -eq 1) { '1' } else { '0' }
              $huella = if ($b.CertificateHash) { [BitConverter]::ToString($b.CertificateHash).Replace('-','') } else { '' }
              Write-Output ('BINDING ' + (A64 $site.Name) + '|' + (A64 ([string]$b.Host)) + '|' + $b.EndPoint.Port `
                + '|' + $sni + '|' + (A64 $b.EndPoint.Address.ToString()) + '|' + $huella)
            }
          }
        }
        """;

    /// <summary>Exits 0 if the named site exists, 65 otherwise.</summary>
    public static string SiteExists(string siteName) =>
        $$"""
        {{Preamble}}
        $sitio = De64 '{{B64(siteName)}}'
        if (-not $sm.Sites[$sitio]) { exit {{ExitSinSitio}} }
        """;

    /// <summary>
    /// Prints the thumbprint (uppercase hex) served by the binding on <paramref name="port"/>
    /// with hostname <paramref name="hostname"/> on <paramref name="siteName"/>.
    /// Exits 65 if there is no site, 66 if there is no matching HTTPS binding or it has no certificate.
    /// </summary>
    public static string GetBoundThumbprint(string siteName, string hostname, int port) =>
        $$"""
        {{Preamble}}
        $sitio = De64 '{{B64(siteName)}}'
        $nombre = De64 '{{B64(hostname)}}'
        $site = $sm.Sites[$sitio]
        if (-not $site) { exit {{ExitSinSitio}} }
        $b = $site.Bindings | Where-Object {
          $_.Protocol -eq 'https' -and $_.EndPoint -and $_.EndPoint.Port -eq {{port}} -and $_.Host -eq $nombre
        } | Select-Object -First 1
        if (-not $b -or -not $b.CertificateHash) { exit {{ExitSinBinding}} }
        [BitConverter]::ToString($b.CertificateHash).Replace('-','')
        """;

    /// <summary>
    /// Prints the SHA-256 of the certificate stored locally under <paramref name="storeThumbprint"/>.
    /// Fails if the certificate is not in LocalMachine\My.
    /// </summary>
    public static string GetCertificateSha256(string storeThumbprint) =>
        $$"""
        {{Preamble}}
        $huella = De64 '{{B64(storeThumbprint)}}'
        $store = New-Object Security.Cryptography.X509Certificates.X509Store 'My','LocalMachine'
        $store.Open('ReadOnly')
        try {
          $m = $store.Certificates.Find('FindByThumbprint', $huella, $false)
          if ($m.Count -eq 0) { throw "El certificado del binding no esta en LocalMachine/My." }
          $sha = [Security.Cryptography.SHA256]::Create()
          try { [BitConverter]::ToString($sha.ComputeHash($m[0].RawData)).Replace('-','') }
          finally { $sha.Dispose() }
        } finally { $store.Close() }
        """;

    /// <summary>
    /// Imports an already-assembled PFX into LocalMachine\My. Prints the thumbprint.
    /// The password travels as Base64; <c>PersistKeySet</c> is required for the key
    /// to survive in the machine keyset.
    /// </summary>
    public static string ImportPfx(byte[] pfxBytes, string password)
    {
        // The raw PFX is embedded as Base64 in the script text, so the script grows by about four
        // thirds of the PFX size.
        var b64 = Convert.ToBase64String(pfxBytes);
        // Cero rastro en disco: el PFX entra por
        // X509Certificate2(byte[],string,...) desde la variable.
        return $$"""
        {{Preamble}}
        $bytes = [Convert]::FromBase64String('{{b64}}')
        $clave = De64 '{{B64(password)}}'
        $flags = [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::PersistKeySet -bor `
                 [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::MachineKeySet
        $cert = New-Object Security.Cryptography.X509Certificates.X509Certificate2 -ArgumentList $bytes, $clave, $flags
        $store = New-Object Security.Cryptography.X509Certificates.X509Store 'My','LocalMachine'
        $store.Open('ReadWrite')
        try { $store.Add($cert) } finally { $store.Close() }
        $cert.Thumbprint
        """;
    }

    /// <summary>
    /// Points the https binding for host:port at the certificate, replacing an existing one.
    /// When sni is requested the binding is created with SNI; exits 68 if this IIS does not support it.
    /// </summary>
    public static string Bind(string siteName, string hostname, int port, string thumbprint, bool sni = false)
    {
        // The sni flag is written into the script as $true or $false, and port is written as a
        // number, so neither needs encoding; the thumbprint is expected as hex, and Bytes turns
        // every two characters into one byte.
        return $$"""
        {{Preamble}}
        $sitio = De64 '{{B64(siteName)}}'
        $nombre = De64 '{{B64(hostname)}}'
        $site = $sm.Sites[$sitio]
        if (-not $site) { throw "El sitio de IIS '$sitio' no existe en este servidor." }
        $flags = [Microsoft.Web.Administration.SslFlags]::None
        if (${{(sni ? "true" : "false")}}) {
          if (-not ([Enum]::GetNames([Microsoft.Web.Administration.SslFlags]) -contains 'Sni')) { exit {{ExitSinSni}} }
          $flags = [Microsoft.Web.Administration.SslFlags]::Sni
        }
        $viejo = $site.Bindings | Where-Object {
          $_.Protocol -eq 'https' -and $_.EndPoint -and $_.EndPoint.Port -eq {{port}} -and $_.Host -eq $nombre
        } | Select-Object -First 1
        if ($viejo) { $site.Bindings.Remove($viejo) }
        $hash = Bytes (De64 '{{B64(thumbprint)}}')
        $site.Bindings.Add("*:{{port}}:$nombre", $hash, 'My', $flags) | Out-Null
        $sm.CommitChanges()
        """;
    }

    /// <summary>
    /// Removes the https binding matching protocol+port+host from the site. Exits 0
    /// whether or not it existed (idempotent). Never touches http bindings or anything
    /// else configured on the site.
    /// </summary>
    public static string Unbind(string siteName, string hostname, int port) =>
        $$"""
        {{Preamble}}
        $sitio = De64 '{{B64(siteName)}}'
        $nombre = De64 '{{B64(hostname)}}'
        $site = $sm.Sites[$sitio]
        if (-not $site) { throw "El sitio de IIS '$sitio' no existe en este servidor." }
        $viejo = $site.Bindings | Where-Object {
          $_.Protocol -eq 'https' -and $_.EndPoint -and $_.EndPoint.Port -eq {{port}} -and $_.Host -eq $nombre
        } | Select-Object -First 1
        if (-not $viejo) { exit 0 }
        $site.Bindings.Remove($viejo)
        $sm.CommitChanges()
        """;

    /// <summary>
    /// Parses the <c>BINDING B64(site)|B64(host)|port|sni|B64(ip)|thumbprint</c> lines produced by
    /// <see cref="EnumerateHttpsBindings"/>, plus the older space-separated form. Nunca devuelve nulo.
    /// </summary>
    public static IReadOnlyList<IisHttpsBinding> ParseBindings(string? stdout)
    {
        // Null, empty or whitespace-only output yields an empty list, so callers never receive
        // null.
        if (string.IsNullOrWhiteSpace(stdout))
        {
            return [];
        }

        var lista = new List<IisHttpsBinding>();
        // Splitting on '\n' with TrimEntries also strips the '\r' of Windows line endings; lines
        // without the marker, such as warnings, are skipped.
        foreach (var linea in stdout.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!linea.StartsWith(BindingMarker, StringComparison.Ordinal))
            {
                continue;
            }
            // A '|' only occurs in the current six-field form, because Base64 never contains it;
            // lines without it are read in the older space-separated form.
            if (linea.Contains('|'))
            {
                var nuevo = ParseLineaNueva(linea[BindingMarker.Length..]);
                if (nuevo is not null)
                {
                    lista.Add(nuevo);
                }
                continue;
            }
            // The older form is site, optional ip, port; for example "BINDING c2l0ZQ== 443" gives
            // site "site", empty ip and port 443, with no host, SNI off and no thumbprint.
            var partesLegacy = linea[BindingMarker.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partesLegacy.Length is < 2 or > 3)
            {
                continue;
            }
            // Null means invalid Base64, and the whole line is dropped rather than partly kept.
            var sitioLegacy = Base64UTF8(partesLegacy[0]);
            var ipLegacy = partesLegacy.Length == 3 ? Base64UTF8(partesLegacy[1]) : string.Empty;
            if (sitioLegacy is null || ipLegacy is null
                || !int.TryParse(partesLegacy[^1], out var puertoLegacy))
            {
                continue;
            }
            lista.Add(new IisHttpsBinding(sitioLegacy, ipLegacy, puertoLegacy, Sni: false, null, null));
        }

        return lista;
    }

    /// <summary>
    /// Parsea. Formato:
    /// <c>B64(sitio)|B64(host)|port|sni|B64(ip)|huella</c>
    /// (huella vacía admitida y mayúsculas normalizadas).
    /// </summary>
    internal static IisHttpsBinding? ParseLineaNueva(string linea)
    {
        // Exactly six fields are required; an extra '|' from a changed script makes the line
        // invalid instead of shifting fields.
        var p = linea.Split('|');
        if (p.Length != 6)
        {
            return null;
        }
        var siteName = Base64UTF8(p[0]);
        var hostname = Base64UTF8(p[1]);
        var ip = Base64UTF8(p[4]);
        // An empty thumbprint, meaning a binding without a certificate, passes the hex check
        // because All is true on an empty string, and it is stored as null.
        var huella = p[5].Trim();
        var port = 0;
        var mal = siteName is null || hostname is null || ip is null
            || !int.TryParse(p[2], out port)
            || p[3] is not ("0" or "1")
            || !huella.All(char.IsAsciiHexDigit);
        return mal
            ? null
            : new IisHttpsBinding(siteName!, hostname!, port, p[3] == "1", ip!,
                huella.Length == 0 ? null : huella.ToUpperInvariant());
    }

    /// <summary>UTF-8 desde Base64; <c>null</c> si el Base64 es inválido.</summary>
    internal static string? Base64UTF8(string value)
    {
        try
        {
            // Invalid UTF-8 bytes are replaced rather than rejected; only a malformed Base64
            // string gives null.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
