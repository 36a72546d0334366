using System.Text;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Security;

/// <summary>
/// Los guiones de PowerShell con que el agente trabaja los archivos de un Windows por WinRM. Cada uno
/// dice con su código de salida cómo le fue; el respaldo de un archivo queda a su lado como
/// <c>ruta.clmbak</c>, como en Linux. Todo valor viaja como literal de PowerShell.
/// </summary>
public static class PowerShellDeWindows
{
    /// <summary>Salida de <see cref="Lugar"/>: una de las rutas, o un directorio suyo, es un punto de reanálisis.</summary>
    private const int SalidaReanalisis = 10;

    /// <summary>Salida de <see cref="Lugar"/>: el directorio de una ruta lo pueden escribir los usuarios.</summary>
    private const int SalidaAbierto = 11;

    /// <summary>Salida de <see cref="ExisteElComando"/>: el comando no existe.</summary>
    private const int SalidaSinComando = 3;

    private const string Cabecera = "$ErrorActionPreference = 'Stop'\r\n";

    /// <summary>
    /// Un literal entre comillas simples: cada comilla simple (también las tipográficas, que PowerShell
    /// toma por simples) va doblada.
    /// </summary>
    public static string Literal(string valor)
    {
        var texto = new StringBuilder("'");
        foreach (var c in valor)
        {
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
                texto.Append(c);
            texto.Append(c);
        }
        return texto.Append('\'').ToString();
    }

    /// <summary>Copia el archivo a su respaldo; si no existe, borra un respaldo viejo que hubiera quedado.</summary>
    public static string Respaldar(string ruta) =>
        Cabecera + Rutas(ruta) +
        "if (Test-Path -LiteralPath $ruta -PathType Leaf) { Copy-Item -LiteralPath $ruta -Destination $bak -Force }\r\n" +
        "elseif (Test-Path -LiteralPath $bak) { Remove-Item -LiteralPath $bak -Force }\r\n" +
        "exit 0";

    /// <summary>
    /// Escribe los bytes en la ruta con una DACL protegida (SYSTEM y Administradores), puesta antes de
    /// escribir el contenido.
    /// </summary>
    public static string Escribir(string ruta, byte[] contenido) =>
        Cabecera + Rutas(ruta) +
        $"$bytes = [Convert]::FromBase64String('{Convert.ToBase64String(contenido)}')\r\n" +
        "[IO.File]::WriteAllBytes($ruta, [byte[]]@())\r\n" +
        "$acl = New-Object Security.AccessControl.FileSecurity\r\n" +
        "$acl.SetAccessRuleProtection($true, $false)\r\n" +
        "foreach ($quien in 'NT AUTHORITY\\SYSTEM', 'BUILTIN\\Administrators') {\r\n" +
        "  $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($quien, 'FullControl', 'Allow')))\r\n" +
        "}\r\n" +
        "Set-Acl -LiteralPath $ruta -AclObject $acl\r\n" +
        "[IO.File]::WriteAllBytes($ruta, $bytes)\r\n" +
        "exit 0";

    /// <summary>
    /// Vuelve el respaldo a su lugar. Sin respaldo, con <paramref name="sinRespaldoSeBorra"/> se borra el
    /// archivo (no estaba antes); si no, se deja.
    /// </summary>
    public static string Restaurar(string ruta, bool sinRespaldoSeBorra) =>
        Cabecera + Rutas(ruta) +
        "if (Test-Path -LiteralPath $bak -PathType Leaf) { Copy-Item -LiteralPath $bak -Destination $ruta -Force }\r\n" +
        (sinRespaldoSeBorra ? "elseif (Test-Path -LiteralPath $ruta) { Remove-Item -LiteralPath $ruta -Force }\r\n" : string.Empty) +
        "exit 0";

    /// <summary>Llena de ceros el respaldo, lo vuelca al disco y lo borra.</summary>
    public static string Descartar(string ruta) =>
        Cabecera + Rutas(ruta) +
        "if (Test-Path -LiteralPath $bak -PathType Leaf) {\r\n" +
        "  $largo = (Get-Item -LiteralPath $bak).Length\r\n" +
        "  $fs = [IO.File]::Open($bak, 'Open', 'Write', 'None')\r\n" +
        "  try { $fs.Write((New-Object byte[] $largo), 0, $largo); $fs.Flush($true) } finally { $fs.Dispose() }\r\n" +
        "  Remove-Item -LiteralPath $bak -Force\r\n" +
        "}\r\n" +
        "exit 0";

    /// <summary>
    /// Corre el comando y sale con su código: el de un programa si corrió uno, 1 si un cmdlet falló,
    /// 0 si no.
    /// </summary>
    public static string ConCodigoDeSalida(string comando) =>
        "$global:LASTEXITCODE = $null\r\n" +
        "try {\r\n" + comando + "\r\n} catch { [Console]::Error.WriteLine($_.ToString()); exit 1 }\r\n" +
        "$bien = $?\r\n" +
        "if ($LASTEXITCODE -is [int]) { exit $LASTEXITCODE }\r\n" +
        "if (-not $bien) { exit 1 }\r\n" +
        "exit 0";

    /// <summary>
    /// Mira el lugar de cada ruta: sale con 10 si la ruta o uno de sus directorios es un punto de
    /// reanálisis (enlace, unión), con 11 si el directorio que la contiene lo pueden escribir Todos,
    /// Usuarios o Usuarios autenticados, y con 0 si no. Una ruta que todavía no existe se admite.
    /// </summary>
    public static string Lugar(IEnumerable<string> rutas) =>
        Cabecera +
        $"$rutas = @({string.Join(", ", rutas.Select(Literal))})\r\n" +
        "$abierto = $false\r\n" +
        "foreach ($ruta in $rutas) {\r\n" +
        "  $p = $ruta\r\n" +
        "  while ($p) {\r\n" +
        "    if (Test-Path -LiteralPath $p) {\r\n" +
        "      if ((Get-Item -LiteralPath $p -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) { exit " + SalidaReanalisis + " }\r\n" +
        "    }\r\n" +
        "    $p = Split-Path -LiteralPath $p -Parent\r\n" +
        "  }\r\n" +
        "  $dir = Split-Path -LiteralPath $ruta -Parent\r\n" +
        "  if ($dir -and (Test-Path -LiteralPath $dir)) {\r\n" +
        "    foreach ($regla in (Get-Acl -LiteralPath $dir).Access) {\r\n" +
        "      $sid = try { $regla.IdentityReference.Translate([Security.Principal.SecurityIdentifier]).Value } catch { '' }\r\n" +
        // Write (WriteData, AppendData, WriteAttributes, WriteExtendedAttributes), GenericWrite, GenericAll.
        "      $escribe = [int]$regla.FileSystemRights -band 0x50000116\r\n" +
        "      if ($regla.AccessControlType -eq 'Allow' -and $escribe -and $sid -in 'S-1-1-0', 'S-1-5-32-545', 'S-1-5-11') { $abierto = $true }\r\n" +
        "    }\r\n" +
        "  }\r\n" +
        "}\r\n" +
        "if ($abierto) { exit " + SalidaAbierto + " }\r\n" +
        "exit 0";

    /// <summary>
    /// Lo que dice la salida de <see cref="Lugar"/>: <c>true</c> si algún directorio está abierto a los
    /// usuarios y se admite. Lanza si hay un punto de reanálisis, si el directorio abierto no se admite
    /// (<paramref name="abiertoEsFallo"/>) o si el lugar no se pudo mirar.
    /// </summary>
    public static bool InterpretarElLugar(int salida, bool abiertoEsFallo) => salida switch
    {
        0 => false,
        SalidaReanalisis => throw new TargetOperationFailedException(TargetFailureTokens.PuntoDeReanalisisEnWindows,
            "Una de las rutas, o uno de sus directorios, es un enlace o una unión en el Windows: escribir ahí cambiaría otro archivo. No se tocó nada."),
        SalidaAbierto when abiertoEsFallo => throw new TargetOperationFailedException(TargetFailureTokens.DirectorioAbiertoEnWindows,
            "El directorio de una de las rutas lo pueden escribir los usuarios del Windows: cualquiera podría cambiar el archivo. No se tocó nada."),
        SalidaAbierto => true,
        _ => throw new TargetOperationFailedException(TargetFailureTokens.LugarIlegibleEnWindows,
            $"No se pudo mirar el lugar de las rutas en el Windows (salida {salida}). No se tocó nada."),
    };

    /// <summary>Sale con 0 si el comando (la primera orden de la línea) existe, con 3 si no.</summary>
    public static string ExisteElComando(string comando) =>
        Cabecera +
        $"$ast = [Management.Automation.Language.Parser]::ParseInput({Literal(comando)}, [ref]$null, [ref]$null)\r\n" +
        "$orden = $ast.FindAll({ $args[0] -is [Management.Automation.Language.CommandAst] }, $true) | Select-Object -First 1\r\n" +
        "$nombre = if ($orden) { $orden.GetCommandName() } else { $null }\r\n" +
        "if ($nombre -and (Get-Command -Name $nombre -ErrorAction SilentlyContinue)) { exit 0 }\r\n" +
        "exit " + SalidaSinComando;

    /// <summary>Lanza si la salida de <see cref="ExisteElComando"/> no es 0.</summary>
    public static void InterpretarElComando(int salida)
    {
        if (salida == 0)
            return;
        throw salida == SalidaSinComando
            ? new TargetOperationFailedException(TargetFailureTokens.WinRmComandoInexistente,
                "El comando declarado no existe en el Windows: no habría cómo correrlo. No se tocó nada.")
            : new TargetOperationFailedException("command-failed",
                $"No se pudo comprobar el comando en el Windows (salida {salida}). No se tocó nada.");
    }

    /// <summary>Sale con 0 si el servicio de Windows existe, con 1 si no.</summary>
    public static string ExisteElServicio(string servicio) =>
        $"if (Get-Service -Name {Literal(servicio)} -ErrorAction SilentlyContinue) {{ exit 0 }}\r\nexit 1";

    /// <summary>Sale con 0 si existe alguna de las rutas, con 1 si ninguna.</summary>
    public static string ExisteAlguna(IEnumerable<string> rutas) =>
        $"foreach ($ruta in @({string.Join(", ", rutas.Select(Literal))})) {{ if (Test-Path -LiteralPath $ruta) {{ exit 0 }} }}\r\nexit 1";

    private static string Rutas(string ruta) =>
        $"$ruta = {Literal(ruta)}\r\n$bak = {Literal(ruta + ".clmbak")}\r\n";
}
