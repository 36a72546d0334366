// Los scripts de PowerShell que corren en el Windows de Cerberus y la lectura de sus líneas
// marcadas: buscar y reiniciar el servicio, respaldar settings.xml, apuntarlo al par de archivos
// propio o restaurarlo, escribir un archivo protegido y leer direcciones y protección contra abusos.
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cerberus;

/// <summary>
/// Every script starts with Base, so a thrown message that begins with PrefijoPropio always reaches
/// the caller as one MarcaError line, and the process exits with code 1.
/// </summary>
public static class CerberusPowerShell
{
    /// <summary>
    /// Each marker has to be unique within a script's output, because ValorDe takes the first line
    /// that starts with it. Free text is passed in base64 so it can never form a line that looks
    /// like a marker.
    /// </summary>
    public const string MarcaCuenta = "ORBIT-CERBERUS-CUENTA=";
    public const string MarcaServicio = "ORBIT-CERBERUS-SERVICIO=";
    public const string MarcaPar = "ORBIT-CERBERUS-PAR=";
    public const string MarcaError = "ORBIT-CERBERUS-ERROR=";
    /// <summary>
    /// The trap in Base and the failure handling in ConElServicioDetenido both cut Substring(7)
    /// from the message. That is the length of this prefix, so the literal text and the 7 have to
    /// change together.
    /// </summary>
    public const string PrefijoPropio = "ORBIT: ";
    public const string MarcaAhora = "ORBIT-CERBERUS-AHORA=";
    public const string MarcaListo = "ORBIT-CERBERUS-LISTO=";
    public const string MarcaReglas = "ORBIT-CERBERUS-REGLAS=";
    public const string MarcaBloqueos = "ORBIT-CERBERUS-BLOQUEOS=";
    public const string MarcaBloqueo = "ORBIT-CERBERUS-BLOQUEO=";
    public const string MarcaDirecciones = "ORBIT-CERBERUS-DIRECCIONES=";
    public const string MarcaDireccion = "ORBIT-CERBERUS-DIRECCION=";
    /// <summary>
    /// Written after the service has been restarted, whether or not the write succeeded. A failed
    /// write still reports how long the cut lasted.
    /// </summary>
    public const string MarcaCorte = "ORBIT-CERBERUS-CORTE=";
    /// <summary>
    /// A PowerShell -like wildcard, not a regex. It is compared against both the service name and
    /// DisplayName.
    /// </summary>
    public const string PatronDelServicio = "*Cerberus*";
    /// <summary>
    /// Only defines $__carpeta. Every script that uses Settings or Protegido has to include it
    /// before the first use of $__carpeta.
    /// </summary>
    private const string Carpeta = "$__carpeta = Join-Path $env:ProgramData 'Cerberus LLC\\Cerberus FTP Server'";

    /// <summary>El comienzo de todo script: corta ante el primer error y, si el error es propio,
    /// lo deja en una línea marcada; más las funciones para pasar texto en base64.</summary>
    private const string Base = @"$ErrorActionPreference = 'Stop'
trap { $__m = [string]$_.Exception.Message; if ($__m.StartsWith('ORBIT: ')) { [Console]::Out.WriteLine('ORBIT-CERBERUS-ERROR=' + $__m.Substring(7).Replace(""`r"", ' ').Replace(""`n"", ' ')); [Console]::Out.Flush() }; exit 1 }
function De64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }
function A64([string]$s) { [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($s)) }";

    /// <summary>Lectura y escritura del bloque <c>secure</c> de settings.xml y limpieza de los pares propios.</summary>
    private const string Settings = @"$__utf8 = New-Object Text.UTF8Encoding($false)
function Bloque([string]$t) { $a = $t.IndexOf('<secure>'); $b = $t.IndexOf('</secure>'); if ($a -lt 0 -or $b -lt $a -or $t.IndexOf('<secure>', $a + 1) -ge 0) { throw 'ORBIT: settings.xml no tiene un unico bloque secure.' }; return @($a, $b) }
function Hijo([string]$bloque, [string]$n) { $d = 0; $abre = -1; $r = @(); foreach ($m in [regex]::Matches($bloque, '<(/?)([A-Za-z_][\w.\-]*)[^>]*?(/?)>')) { $nom = $m.Groups[2].Value; if ($m.Groups[1].Value -eq '/') { $d = $d - 1; if ($d -eq 1 -and $nom -eq $n -and $abre -ge 0) { $r += ,@($abre, ($m.Index + $m.Length - $abre)); $abre = -1 } } elseif ($m.Groups[3].Value -eq '/') { if ($d -eq 1 -and $nom -eq $n) { $r += ,@($m.Index, $m.Length) } } else { if ($d -eq 1 -and $nom -eq $n) { $abre = $m.Index }; $d = $d + 1 } }; if ($r.Count -ne 1) { throw ('ORBIT: settings.xml tiene ' + $r.Count + ' elementos ' + $n + ' directos en secure.') }; return ,$r[0] }
function Valor([string]$bloque, [string]$n) { $h = Hijo $bloque $n; $t = $bloque.Substring($h[0], $h[1]); if ($t -match '^<[^>]*/>$') { return '' }; if ($t -notmatch '^<[^>]*>([^<]*)</[^>]*>$') { throw ('ORBIT: el elemento ' + $n + ' de secure tiene algo mas que texto.') }; return [Net.WebUtility]::HtmlDecode($Matches[1]) }
function Poner([string]$bloque, [string]$n, [string]$v) { $null = Valor $bloque $n; $h = Hijo $bloque $n; $r = $( if ($v) { '<' + $n + '>' + [Security.SecurityElement]::Escape($v) + '</' + $n + '>' } else { '<' + $n + '/>' } ); return $bloque.Substring(0, $h[0]) + $r + $bloque.Substring($h[0] + $h[1]) }
function Leer([string]$f) { $t = [IO.File]::ReadAllText($f, $__utf8); $p = Bloque $t; return @($t, $p[0], $p[1]) }
function Par([string]$f) { $l = Leer $f; $b = $l[0].Substring($l[1], $l[2] - $l[1]); return @((Valor $b 'certificateFile'), (Valor $b 'privateKeyFile'), (Valor $b 'CACertificatesFile'), (Valor $b 'privateKeyPasswordEnc')) }
function Escribir([string]$f, [string]$c, [string]$k, [string]$ca, [string]$enc) { $l = Leer $f; $t = $l[0]; $b = $t.Substring($l[1], $l[2] - $l[1]); $b = Poner $b 'certificateFile' $c; $b = Poner $b 'privateKeyFile' $k; $b = Poner $b 'CACertificatesFile' $ca; $b = Poner $b 'privateKeyPasswordEnc' $enc; $tmp = $f + '.orbit-tmp'; if (Test-Path -LiteralPath $tmp) { Remove-Item -LiteralPath $tmp -Force }; try { Protegido $tmp ($__utf8.GetBytes($t.Substring(0, $l[1]) + $b + $t.Substring($l[2]))) $null; [IO.File]::Replace($tmp, $f, [NullString]::Value) } catch { Remove-Item -LiteralPath $tmp -Force -ErrorAction SilentlyContinue; throw } }
function LimpiarOrbit([string]$carpeta, [string]$a, [string]$b) { Get-ChildItem -LiteralPath (Join-Path $carpeta 'certificates') -Filter 'orbit-*.pem' | Where-Object { $_.Name -match '^orbit-[0-9a-f]{16}\.pem$' -and $_.FullName -ne $a -and $_.FullName -ne $b } | Remove-Item -Force }";

    /// <summary>Resolver la cuenta que lee y crear un archivo nuevo con ACL propia y sin herencia:
    /// SYSTEM, Administradores y quien escribe con control total; el lector, si lo hay, en lectura.</summary>
    private const string Protegido = @"function SidDe([string]$c) { if (-not $c) { return $null }; $n = $c; if ($n.StartsWith('.\')) { $n = $env:COMPUTERNAME + $n.Substring(1) }; try { return (New-Object Security.Principal.NTAccount -ArgumentList $n).Translate([Security.Principal.SecurityIdentifier]) } catch { throw 'ORBIT: Windows no resuelve la cuenta con la que corre el servicio de Cerberus; no se toco nada.' } }
function Protegido([string]$ruta, [byte[]]$bytes, $lector) { $acl = New-Object Security.AccessControl.FileSecurity; $acl.SetAccessRuleProtection($true, $false); foreach ($sid in @((New-Object Security.Principal.SecurityIdentifier 'S-1-5-18'), (New-Object Security.Principal.SecurityIdentifier 'S-1-5-32-544'), [Security.Principal.WindowsIdentity]::GetCurrent().User)) { $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule -ArgumentList $sid, 'FullControl', 'Allow')) }; if ($lector) { $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule -ArgumentList $lector, 'Read', 'Allow')) }; $fs = New-Object IO.FileStream -ArgumentList $ruta, ([IO.FileMode]::CreateNew), ([Security.AccessControl.FileSystemRights]::Write), ([IO.FileShare]::None), 4096, ([IO.FileOptions]::None), $acl; try { $fs.Write($bytes, 0, $bytes.Length) } finally { $fs.Dispose() } }";

    /// <summary>
    /// Sixteen lowercase hex characters and nothing else. This keeps the name of a copy inside the
    /// Cerberus folder with no path separators. The PowerShell cleanup in RespaldarConfiguracion
    /// repeats the same pattern and has to stay in step with it.
    /// </summary>
    public static readonly Regex FormaDeLaCopia = new(
        @"^settings\.xml\.orbit-respaldo-[0-9a-f]{16}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Must accept exactly the names NombreDelPar produces and the files that LimpiarOrbit deletes,
    /// which is "orbit-" followed by 16 hex characters and ".pem".
    /// </summary>
    public static readonly Regex FormaDelPar = new(
        @"^" + PrefijoDelPar + @"[0-9a-f]{16}\.pem$",
        RegexOptions.CultureInvariant);

    /// <summary>Cuánto tiene que tener una copia de settings.xml propia para que el próximo
    /// respaldo la borre.</summary>
    public static readonly TimeSpan EdadDeUnaCopiaVieja = TimeSpan.FromHours(1);

    /// <summary>El nombre con el que este agente guarda el par por la huella. El prefijo es lo que
    /// deja a <c>LimpiarOrbit</c> identificar la basura propia sin borrar certificados ajenos.</summary>
    public static string NombreDelPar(string huellaSha256) =>
        PrefijoDelPar + huellaSha256.Trim().ToLowerInvariant()[..16] + ".pem";
    /// <summary>
    /// Also appears literally as 'orbit-*.pem' inside LimpiarOrbit. Changing it here alone would
    /// leave older pairs behind.
    /// </summary>
    public const string PrefijoDelPar = "orbit-";

    /// <summary>
    /// Used as both the stop timeout and the start timeout, one Get-Service poll per second. A
    /// single write can therefore wait up to 80 seconds in total.
    /// </summary>
    private const int TopeDeEsperaEnSegundos = 40;
    /// <summary>
    /// A pause after Running before anything else is read. In ConElServicioDetenido it comes before
    /// settings.xml is read back.
    /// </summary>
    private const int GraciaEnSegundos = 3;

    /// <summary>
    /// Null becomes an empty string, so De64 on the PowerShell side returns '' and the script takes
    /// the value as absent.
    /// </summary>
    private static string B64(string valor) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(valor ?? string.Empty));

    /// <summary>Busca los servicios de Windows de Cerberus en el servidor. Con nombre declarado,
    /// solo ese; si no, los que coinciden con «*Cerberus*» por nombre o por texto visible.
    /// La marca de cuántos devolvió va aparte para no confundirlo con uno llamado igual.</summary>
    public static string BuscarServicio(string declarado)
    {
        // The count line is written before the service lines. InterpretarServicio compares the
        // two, so a service named like a marker cannot be mistaken for the count.
        return $@"{Base}
$__declarado = De64 '{B64(declarado?.Trim())}'
$__patron = '{PatronDelServicio}'
$__todos = @(Get-CimInstance -ClassName Win32_Service)
$__s = @( if ($__declarado) {{ $__todos | Where-Object {{ $_.Name -eq $__declarado }} }} else {{ $__todos | Where-Object {{ $_.Name -like $__patron -or $_.DisplayName -like $__patron }} }} )
'{MarcaCuenta}' + $__s.Count
$__s | ForEach-Object {{ '{MarcaServicio}' + (A64 ([string]$_.Name)) + '|' + (A64 ([string]$_.State)) + '|' + (A64 ([string]$_.StartName)) }}";
    }

    /// <summary>
    /// declarado is used only to choose the message when nothing is found. The filtering has
    /// already happened inside the script.
    /// </summary>
    public static CerberusServicio InterpretarServicio(string salida, string declarado)
    {
        // Stays null when the count line is missing, and in that case the whole reply is rejected
        // even if service lines were read.
        int? declarados = null;
        var coinciden = new List<CerberusServicio>();
        foreach (var crudo in salida.Split('\n'))
        {
            var l = crudo.Trim();
            // A count line with a value that is not numeric is not counted. It falls through and
            // is ignored as a service line.
            if (l.StartsWith(MarcaCuenta, StringComparison.Ordinal) &&
                int.TryParse(l[MarcaCuenta.Length..], out var n)) { declarados = n; continue; }
            if (!l.StartsWith(MarcaServicio, StringComparison.Ordinal)) continue;
            var campos = l[MarcaServicio.Length..].Split('|');
            // A line with the wrong number of fields is skipped. The count check below then
            // reports it as incomplete instead of letting it pass quietly.
            if (campos.Length != 3) continue;
            var nombre = De64(campos[0]);
            // An empty or invalid name drops the whole entry, so it shows up as a mismatch against
            // the declared count.
            if (nombre == null || nombre.Length == 0) continue;
            var estado = De64(campos[1]);
            if (estado == null) continue;
            var cuenta = De64(campos[2]);
            // An empty StartName becomes null. EscribirArchivoProtegido then gives no read access
            // to anyone but the fixed accounts.
            coinciden.Add(new CerberusServicio(nombre, estado, cuenta == null || cuenta.Length == 0 ? null : cuenta));
        }

        // Example: if the count says 2 but only 1 line could be read, this throws. It does not act
        // on the one service that was read.
        if (declarados == null || declarados != coinciden.Count)
            throw new InvalidOperationException(
                $"El Windows de Cerberus no contestó la búsqueda del servicio: la respuesta llegó sin las líneas marcadas " +
                $"o incompleta (declarados={declarados?.ToString() ?? "sin marca"}, legibles={coinciden.Count}).");

        // Exactly one service is required. With zero or several, the operator has to write the
        // name by hand.
        return coinciden.Count switch
        {
            1 => coinciden[0],
            0 => throw new TargetOperationFailedException("cerberus-service-not-found",
                string.IsNullOrWhiteSpace(declarado)
                    ? $"Ningún servicio de Windows de ese servidor coincide con «{PatronDelServicio}»: " +
                      "escribí el nombre del servicio de Cerberus en las opciones avanzadas de la Estación."
                    : "Ese servidor no tiene un servicio de Windows con el nombre que dice la Estación."),
            var n => throw new TargetOperationFailedException("cerberus-several-services",
                $"{n} servicios de Windows de ese servidor coinciden con «{PatronDelServicio}»: escribí cuál " +
                "es el de Cerberus en las opciones avanzadas de la Estación."),
        };
    }

    /// <summary>Reinicia el servicio de Windows de Cerberus y espera que vuelva a estar Running.
    /// Los servicios dependientes que corrían antes se vuelven a levantar; si alguno no arranca,
    /// el script falla nombrándolos.</summary>
    public static string ReiniciarServicio(string nombre)
    {
        // Dependents are read before Restart-Service, because afterwards they would no longer be
        // Running. Only the ones that were running are started again.
        return $@"{Base}
$__svc = De64 '{B64(nombre)}'
$__dep = @((Get-Service -Name $__svc).DependentServices | Where-Object {{ $_.Status -eq 'Running' }} | ForEach-Object {{ $_.Name }})
Restart-Service -Name $__svc -Force
$__caidos = @()
foreach ($__d in $__dep) {{ try {{ Start-Service -Name $__d -ErrorAction Stop }} catch {{ $__caidos = $__caidos + $__d }} }}
$__n = 0
while ($__n -lt {TopeDeEsperaEnSegundos} -and (Get-Service -Name $__svc).Status -ne 'Running') {{ Start-Sleep -Seconds 1; $__n = $__n + 1 }}
if ((Get-Service -Name $__svc).Status -ne 'Running') {{ throw ('{PrefijoPropio}el servicio ' + $__svc + ' no volvio a Running ' + $__n + ' segundos despues del reinicio.') }}
if ($__caidos.Count -gt 0) {{ throw ('{PrefijoPropio}el servicio ' + $__svc + ' volvio, pero estos dependientes que corrian antes no: ' + ($__caidos -join ', ') + '.') }}
Start-Sleep -Seconds {GraciaEnSegundos}
'{MarcaListo}reiniciado'";
    }

    /// <summary>Escribe un archivo en la carpeta de certificados de Cerberus con ACL propia y sin
    /// herencia: SYSTEM, Administradores y quien escribe con control total, la cuenta del servicio
    /// en lectura, y nadie más. Si ya hay un archivo con ese nombre y el mismo contenido, no se
    /// toca; si tiene otro contenido, el script falla.</summary>
    public static string EscribirArchivoProtegido(string nombre, byte[] contenido, string cuentaQueLee) => $@"{Base}
{Protegido}
{Carpeta}
$__lector = SidDe (De64 '{B64(cuentaQueLee?.Trim())}')
$__ruta = Join-Path (Join-Path $__carpeta 'certificates') (De64 '{B64(nombre)}')
$__bytes = [Convert]::FromBase64String('{Convert.ToBase64String(contenido)}')
$__ya = Test-Path -LiteralPath $__ruta
if ($__ya -and [Convert]::ToBase64String([IO.File]::ReadAllBytes($__ruta)) -ne [Convert]::ToBase64String($__bytes)) {{ throw '{PrefijoPropio}ya hay un archivo con ese nombre y otro contenido.' }}
if (-not $__ya) {{ Protegido $__ruta $__bytes $__lector }}
'{MarcaListo}' + $( if ($__ya) {{ 'ya-estaba' }} else {{ 'escrito' }} )";

    /// <summary>Guarda una copia protegida de settings.xml con el nombre dado y devuelve el par en
    /// uso. Antes borra las copias propias más viejas que <see cref="EdadDeUnaCopiaVieja"/>; si esa
    /// limpieza falla, el respaldo sigue igual.</summary>
    public static string RespaldarConfiguracion(string copia) => $@"{Base}
{Settings}
{Protegido}
{Carpeta}
$__f = Join-Path $__carpeta 'settings.xml'
$__par = Par $__f
$__nueva = De64 '{B64(ValidarCopia(copia))}'
$__vieja = [DateTime]::UtcNow.AddMinutes(-{(int)EdadDeUnaCopiaVieja.TotalMinutes})
try {{ Get-ChildItem -LiteralPath $__carpeta -Filter 'settings.xml.orbit-respaldo-*' | Where-Object {{ $_.Name -cmatch '^settings\.xml\.orbit-respaldo-[0-9a-f]{{16}}$' -and $_.Name -cne $__nueva -and $_.LastWriteTimeUtc -lt $__vieja }} | Remove-Item -Force }} catch {{ }}
Protegido (Join-Path $__carpeta $__nueva) ([IO.File]::ReadAllBytes($__f)) $null
'{MarcaPar}' + (A64 $__par[0]) + '|' + (A64 $__par[1]) + '|' + (A64 $__par[2]) + '|' + [bool]$__par[3]";

    /// <summary>Detiene el servicio, corre <paramref name="escribir"/> sobre settings.xml y lo vuelve
    /// a arrancar junto con los dependientes que corrían, pase lo que pase con la escritura. Informa
    /// el corte en milisegundos desde que se detuvo y comprueba que Cerberus arrancó con el par
    /// esperado.</summary>
    private static string ConElServicioDetenido(string servicio, string antes, string escribir, string despues = "") => $@"{Base}
{Settings}
{Protegido}
{Carpeta}
$__f = Join-Path $__carpeta 'settings.xml'
$__svc = De64 '{B64(servicio)}'
if (([IO.File]::GetAttributes($__f) -band [IO.FileAttributes]::ReadOnly) -ne 0) {{ throw '{PrefijoPropio}settings.xml es de solo lectura; no se detuvo el servicio.' }}
$null = Par $__f
{antes}
$__dep = @((Get-Service -Name $__svc).DependentServices | Where-Object {{ $_.Status -eq 'Running' }} | ForEach-Object {{ $_.Name }})
Stop-Service -Name $__svc -Force -NoWait
$__n = 0
while ($__n -lt {TopeDeEsperaEnSegundos} -and (Get-Service -Name $__svc).Status -ne 'Stopped') {{ Start-Sleep -Seconds 1; $__n = $__n + 1 }}
if ((Get-Service -Name $__svc).Status -ne 'Stopped') {{ try {{ Start-Service -Name $__svc }} catch {{ }}; throw ('{PrefijoPropio}el servicio ' + $__svc + ' no se detuvo en ' + $__n + ' segundos; no se escribio settings.xml.') }}
$__detenido = [DateTime]::UtcNow
$__fallo = $null
try {{ {escribir} }} catch {{ $__fallo = $_ }} finally {{ try {{ Start-Service -Name $__svc }} catch {{ }}; foreach ($__d in $__dep) {{ try {{ Start-Service -Name $__d -ErrorAction Stop }} catch {{ }} }} }}
$__n = 0
while ($__n -lt {TopeDeEsperaEnSegundos} -and (Get-Service -Name $__svc).Status -ne 'Running') {{ Start-Sleep -Seconds 1; $__n = $__n + 1 }}
'{MarcaCorte}' + [int]([DateTime]::UtcNow - $__detenido).TotalMilliseconds
$__volvio = (Get-Service -Name $__svc).Status -eq 'Running'
if ($__fallo) {{ $__m = [string]$__fallo.Exception.Message; $__porque = $( if ($__m.StartsWith('ORBIT: ')) {{ ' (' + $__m.Substring(7).TrimEnd('.') + ')' }} else {{ '' }} ); if ($__volvio) {{ throw ('{PrefijoPropio}no se pudo escribir settings.xml' + $__porque + '; quedo como estaba y el servicio ' + $__svc + ' volvio a Running.') }}; throw ('{PrefijoPropio}no se pudo escribir settings.xml' + $__porque + '; quedo como estaba, pero el servicio ' + $__svc + ' NO volvio a Running.') }}
if (-not $__volvio) {{ throw ('{PrefijoPropio}settings.xml quedo escrito, pero el servicio ' + $__svc + ' no volvio a Running en ' + $__n + ' segundos.') }}
Start-Sleep -Seconds {GraciaEnSegundos}
$__queda = Par $__f
if ($__queda[0] -ne $__esperado[0] -or $__queda[1] -ne $__esperado[1]) {{ throw '{PrefijoPropio}Cerberus arranco con otro par que el escrito en settings.xml.' }}
{despues}
'{MarcaListo}par-escrito'";

    /// <summary>Lo que contesta la restauración cuando no tenía nada que hacer: el servicio andaba
    /// y settings.xml ya tenía el par de la copia, así que no se detuvo nada.</summary>
    private const string SinCambios = "sin-cambios";

    /// <summary>
    /// Tells apart a restore that had nothing to do and did not stop the service. In that case no
    /// MarcaCorte line is written.
    /// </summary>
    public static bool NoHabiaQueRestaurar(string salida) =>
        ValorDe(salida, MarcaListo) == SinCambios;

    /// <summary>Apunta settings.xml al par que ya está en la carpeta de certificados, con el
    /// servicio detenido mientras se escribe.</summary>
    public static string EscribirPar(string servicio, string nombreDelPar) =>
        ConElServicioDetenido(servicio,
            $"$__ruta = Join-Path (Join-Path $__carpeta 'certificates') (De64 '{B64(ValidarPar(nombreDelPar))}'); " +
            "if (-not (Test-Path -LiteralPath $__ruta)) { throw '" + PrefijoPropio + "el archivo del par no esta en certificates.' }; " +
            "$__esperado = @($__ruta, $__ruta)",
            "Escribir $__f $__ruta $__ruta '' ''");

    /// <summary>
    /// The antes fragment runs before the service is stopped. It sets $__esperado to the
    /// certificate and key paths from the copy. When all four values already match and the service
    /// is running, it cleans up, prints SinCambios and ends with exit 0 without touching the
    /// service. The comparison is case-sensitive (-ceq), so a difference only in letter case still
    /// counts as a change.
    /// </summary>
    public static string RestaurarPar(string servicio, string copia) =>
        ConElServicioDetenido(servicio,
            $"$__copia = Join-Path $__carpeta (De64 '{B64(ValidarCopia(copia))}'); " +
            "if (-not (Test-Path -LiteralPath $__copia)) { throw '" + PrefijoPropio + "no esta la copia de settings.xml del respaldo.' }; " +
            "$__antes = Par $__copia; $__esperado = @($__antes[0], $__antes[1]); " +
            "$__ahora = Par $__f; " +
            // Nada que restaurar solo si el servicio anda y los cuatro valores del par son los de la copia.
            "if ((Get-Service -Name $__svc).Status -eq 'Running' -and $__ahora[0] -ceq $__antes[0] -and $__ahora[1] -ceq $__antes[1] -and $__ahora[2] -ceq $__antes[2] -and $__ahora[3] -ceq $__antes[3]) { " +
                "try { LimpiarOrbit $__carpeta $__antes[0] $__antes[1]; Remove-Item -LiteralPath $__copia -Force } catch { }; " +
                "'" + MarcaListo + SinCambios + "'; exit 0 }",
            "Escribir $__f $__antes[0] $__antes[1] $__antes[2] $__antes[3]",
            // Un archivo que no se pudo borrar no hace fallar la restauración.
            "try { LimpiarOrbit $__carpeta $__antes[0] $__antes[1]; Remove-Item -LiteralPath $__copia -Force } catch { }");

    /// <summary>Solo descarta: borra la copia de settings.xml y los pares propios que no están en
    /// uso, sin tocar settings.xml ni el servicio.</summary>
    public static string DescartarRespaldo(string copia) => $@"{Base}
{Settings}
{Carpeta}
$__f = Join-Path $__carpeta 'settings.xml'
$__copia = Join-Path $__carpeta (De64 '{B64(ValidarCopia(copia))}')
$__ahora = Par $__f
LimpiarOrbit $__carpeta $__ahora[0] $__ahora[1]
if (Test-Path -LiteralPath $__copia) {{ Remove-Item -LiteralPath $__copia -Force }}
'{MarcaListo}descartado'";

    /// <summary>Todas las direcciones unicast de todas las interfaces del servidor, no solo la
    /// primera, para probar cada una.</summary>
    public static string LeerDirecciones() => $@"{Base}
$__d = @([System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | ForEach-Object {{ $_.GetIPProperties().UnicastAddresses }} | ForEach-Object {{ $_.Address.ToString() }})
'{MarcaDirecciones}' + $__d.Count
$__d | ForEach-Object {{ '{MarcaDireccion}' + $_ }}";

    /// <summary>
    /// The count line is required. Without it nothing is returned, even if address lines came
    /// through.
    /// </summary>
    public static IReadOnlyList<System.Net.IPAddress> InterpretarDirecciones(string salida)
    {
        var declaradas = ValorDe(salida, MarcaDirecciones);
        if (declaradas == null || !int.TryParse(declaradas, out var n))
            throw new InvalidOperationException("El Windows de Cerberus no contestó sus direcciones.");

        var lista = new List<System.Net.IPAddress>();
        foreach (var crudo in salida.Split('\n'))
        {
            var l = crudo.Trim();
            if (!l.StartsWith(MarcaDireccion, StringComparison.Ordinal)) continue;
            if (!System.Net.IPAddress.TryParse(l[MarcaDireccion.Length..].Trim(), out var ip)) continue;
            // Addresses are canonicalised before they are stored, so callers compare them in a
            // single form.
            lista.Add(ServedCertificateProbe.Canonica(ip));
        }
        // An address that does not parse is skipped and then causes this mismatch. The list is
        // only returned when it is complete.
        if (lista.Count != n)
            throw new InvalidOperationException(
                $"Las direcciones del Windows de Cerberus llegaron incompletas (declaradas={n}, legibles={lista.Count}).");
        return lista;
    }

    /// <summary>El corte de la escritura, en milisegundos desde que el servicio quedó detenido hasta
    /// que volvió o se dejó de esperar. <c>null</c> si la salida no lo trae.</summary>
    public static TimeSpan? InterpretarCorte(string salida)
    {
        // A missing or non-numeric value gives null, never zero.
        var c = ValorDe(salida, MarcaCorte);
        return c != null && int.TryParse(c, out var ms) ? TimeSpan.FromMilliseconds(ms) : null;
    }

    /// <summary>
    /// Returns an empty MarcaReglas value when there is no blockList node with enableDosProtection.
    /// The reader treats that as factory rules. Every ip_access_*.xml file adds its items to one
    /// single count.
    /// </summary>
    public static string LeerProteccion() => $@"{Base}
$__carpeta = Join-Path $env:ProgramData 'Cerberus LLC\Cerberus FTP Server'
$__x = New-Object Xml.XmlDocument
$__x.Load((Join-Path $__carpeta 'settings.xml'))
$__r = $__x.SelectSingleNode('//blockList[enableDosProtection]')
'{MarcaReglas}' + $( if ($__r) {{ [string]$__r.enableDosProtection + '|' + [string]$__r.enableAutoBlocking + '|' + [string]$__r.failedAttempLimit + '|' + [string]$__r.timeBeforeReset }} else {{ '' }} )
'{MarcaAhora}' + [DateTime]::UtcNow.ToString('o')
$__items = @(Get-ChildItem -LiteralPath $__carpeta -Filter 'ip_access_*.xml' | ForEach-Object {{ $__a = New-Object Xml.XmlDocument; $__a.Load($_.FullName); $__a.SelectNodes(""//*[local-name()='blockList']/*[local-name()='item']"") }})
'{MarcaBloqueos}' + $__items.Count
$__items | ForEach-Object {{ '{MarcaBloqueo}' + (A64 ([string]$_.address)) + '|' + [string]$_.blockedSince.date + '|' + [string]$_.blockFor.minutes + '|' + (A64 ([string]$_.ParentNode.GetAttribute('mode'))) + '|' + (A64 ([string]$_.GetAttribute('type'))) + '|' + (A64 ([string]$_.addressFrom)) + '|' + (A64 ([string]$_.addressTo)) }}";

    /// <summary>
    /// Rules, blocks and the server clock are read from one reply. The remote clock (MarcaAhora) is
    /// kept so expiry times can be compared against the server's own time.
    /// </summary>
    public static ProteccionDeCerberus InterpretarProteccion(string salida)
    {
        var reglasL = ValorDe(salida, MarcaReglas)
            ?? throw new InvalidOperationException(
                "El Windows de Cerberus no contestó las reglas contra abusos de settings.xml.");
        // Empty means the node was not there, not that protection is off.
        var reglas = reglasL.Length == 0 ? ReglasDeBloqueo.DeFabrica : ParsearReglas(reglasL);

        var declaradas = ValorDe(salida, MarcaBloqueos);
        if (declaradas == null || !int.TryParse(declaradas, out var n))
            throw new InvalidOperationException("El Windows de Cerberus no contestó la lista de bloqueo.");

        var bloqueos = new List<BloqueoDeCerberus>();
        var permitidas = new List<string>();
        foreach (var crudo in salida.Split('\n'))
        {
            var l = crudo.Trim();
            if (!l.StartsWith(MarcaBloqueo, StringComparison.Ordinal)) continue;
            var campos = l[MarcaBloqueo.Length..].Split('|');
            // Three, four or seven fields are accepted. Any other length is skipped and then fails
            // the count check.
            if (campos.Length is not (3 or 4 or 7)) continue;
            var entrada = Entrada(campos);
            if (entrada == null || entrada.Length == 0) continue;
            // Sin el campo del modo, la entrada cuenta como bloqueo.
            if (campos.Length >= 4 && De64(campos[3]) is { } modo && EsDePermitidas(modo))
            {
                // De la lista de permitidas solo se guardan las entradas legibles.
                if (GuardianDeSondas.EsLegible(entrada)) permitidas.Add(entrada);
                continue;
            }
            // A date or minutes value that cannot be read, or minutes of zero or less, makes the
            // block permanent (MaxValue).
            bloqueos.Add(new BloqueoDeCerberus(entrada, Hasta(campos[1], campos[2])));
        }
        // Allow-list entries count towards the declared total even when they are left out for
        // being unreadable. An unreadable allowed entry is left out of permitidas but the count
        // does not change. That entry then makes this check fail.
        if (bloqueos.Count + permitidas.Count != n)
            throw new InvalidOperationException(
                $"La lista de bloqueo de Cerberus llegó incompleta (declaradas={n}, " +
                $"legibles={bloqueos.Count + permitidas.Count}).");

        var ahoraL = ValorDe(salida, MarcaAhora);
        // AssumeUniversal matters only when there is no offset. The 'o' format written by the
        // script always includes one.
        DateTimeOffset? ahora = ahoraL != null &&
            DateTimeOffset.TryParse(ahoraL, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var v)
                ? v : null;

        return new ProteccionDeCerberus(reglas, bloqueos, ahora, permitidas);
    }

    /// <summary>La dirección de una entrada: en un rango, «desde-hasta» (o solo «desde» si falta el
    /// final); si no, la dirección sola.</summary>
    private static string Entrada(string[] campos)
    {
        // In a range entry the single address is only a fallback, used when the start of the range
        // is empty.
        var punta = De64(campos[0])?.Trim();
        if (campos.Length >= 7 &&
            De64(campos[4]) is { } tipo &&
            tipo.Trim().Equals("range", StringComparison.OrdinalIgnoreCase))
        {
            var desde = De64(campos[5])?.Trim();
            var hasta = De64(campos[6])?.Trim();
            if (string.IsNullOrEmpty(desde)) return punta;
            return string.IsNullOrEmpty(hasta) ? desde : desde + '-' + hasta;
        }

        return punta;
    }

    /// <summary>Un modo que empieza por «allow» es una lista de permitidas; cualquier otro es de
    /// bloqueo.</summary>
    private static bool EsDePermitidas(string modo) =>
        modo.Trim().StartsWith("allow", StringComparison.OrdinalIgnoreCase);

    private static ReglasDeBloqueo ParsearReglas(string valor)
    {
        var c = valor.Split('|');
        // Missing, non-numeric, zero or negative values fall back to the factory value. Example:
        // "true|true|0|600" keeps the factory attempt count and uses 600.
        int Numero(int i, int siNo) =>
            c.Length > i && int.TryParse(c[i].Trim(), out var v) && v > 0 ? v : siNo;

        var fabrica = ReglasDeBloqueo.DeFabrica;
        // Protection counts as off only when both the first and the second flag are "false". Any
        // other combination leaves it on.
        var apagada = c.Length >= 2 &&
            c[0].Trim().Equals("false", StringComparison.OrdinalIgnoreCase) &&
            c[1].Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
        return new ReglasDeBloqueo(!apagada, Numero(2, fabrica.Intentos), Numero(3, fabrica.VentanaEnSegundos));
    }

    private static DateTimeOffset Hasta(string desde, string minutos) =>
        DateTimeOffset.TryParse(desde, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) &&
        int.TryParse(minutos, out var m) && m > 0
            ? d.AddMinutes(m)
            : DateTimeOffset.MaxValue;

    /// <summary>El par que estaba en uso al tomar el respaldo: certificado, clave, CA y si había
    /// contraseña cifrada de la clave.</summary>
    public static ParDeCerberus InterpretarPar(string salida)
    {
        // Exactly four fields are required. The fourth is the PowerShell [bool] of the encrypted
        // password, which prints as "True" or "False".
        var campos = ValorDe(salida, MarcaPar)?.Split('|');
        if (campos is not { Length: 4 } ||
            De64(campos[0]) is not { } certificado ||
            De64(campos[1]) is not { } llave ||
            De64(campos[2]) is not { } cadena)
            throw new InvalidOperationException(
                "El Windows de Cerberus no contestó el par TLS de settings.xml al tomar el respaldo.");
        return new ParDeCerberus(certificado, llave, cadena,
            string.Equals(campos[3], "True", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>El motivo de un error propio de este script. Viene aparte de los errores del
    /// sistema por una línea marcada — sin la marca, un <c>UnauthorizedAccessException</c> del
    /// propio Windows se diría dicho por el script.</summary>
    public static string MotivoPropio(string salida)
    {
        // Only the first error line is used. An empty value is treated the same as having no line.
        var m = ValorDe(salida, MarcaError);
        if (m == null || m.Length == 0) return null;
        // Control characters are removed. The trap already turns CR and LF into spaces, but other
        // control characters could still get through.
        var limpio = new string(m.Where(c => !char.IsControl(c)).ToArray());
        return Acotar(limpio);
    }

    /// <summary>
    /// Example: 350 characters become the first 300 plus "…".
    /// </summary>
    private static string Acotar(string texto) =>
        texto.Length <= 300 ? texto : texto[..300] + "…";

    public static void ExigirListo(string salida, string que)
    {
        // Each script prints MarcaListo only as its last step. With $ErrorActionPreference =
        // 'Stop', any failure before that point leaves the marker out.
        if (ValorDe(salida, MarcaListo) == null)
            throw new InvalidOperationException($"El script para {que} no llegó al final en el Windows de Cerberus.");
    }

    /// <summary>El nombre con el que la aplicación guarda el respaldo, para buscarlo de vuelta: se
    /// valida la forma para que un nombre mal formado no lleve la copia a otro lado que el del
    /// respaldo.</summary>
    public static string ValidarCopia(string copia)
    {
        // This runs while the script is being built. A name with the wrong form throws here,
        // before anything is sent to the server.
        if (!FormaDeLaCopia.IsMatch(copia))
            throw new ArgumentException(
                "El nombre de la copia de settings.xml no tiene la forma de Orbit.", nameof(copia));
        return copia;
    }

    /// <summary>El nombre del archivo del par: PowerShell le sumaría la carpeta de certificados sin
    /// preguntar, así que se valida la forma.</summary>
    private static string ValidarPar(string nombre)
    {
        if (!FormaDelPar.IsMatch(nombre))
            throw new ArgumentException(
                "El nombre del archivo del par no tiene la forma de Orbit.", nameof(nombre));
        return nombre;
    }

    /// <summary>Un campo que no viene en base64 válido se lee como «sin valor», y el que busca ese
    /// dato lo rechaza por faltante — sin esto, <c>FromBase64String</c> lo tiraba con su mensaje en
    /// inglés y de paso se llevaba los campos que sí venían bien.</summary>
    private static string De64(string campo)
    {
        // Invalid base64 gives null. An empty string gives an empty string, not null, so callers
        // check for both.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(campo)); }
        catch (FormatException) { return null; }
    }

    private static string ValorDe(string salida, string marca)
    {
        foreach (var crudo in salida.Split('\n'))
        {
            var l = crudo.Trim();
            // Lines are trimmed before matching, so CR from CRLF line endings and any indentation
            // do not stop a marker from being found. The returned value is trimmed as well.
            if (l.StartsWith(marca, StringComparison.Ordinal)) return l[marca.Length..].Trim();
        }
        return null;
    }
}
