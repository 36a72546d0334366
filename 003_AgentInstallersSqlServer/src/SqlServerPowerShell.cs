using System;
using System.Linq;

namespace Agent.Installers.SqlServer;

/// <summary>
/// Los scripts de PowerShell que corren del lado del Agente sobre la instancia de SQL Server. Cada dato viaja codificado en Base-64 y se decodifica en una variable, nunca se interpola. Los datos de salida vuelven marcados, nunca como la última línea impresa.
/// </summary>
public static class SqlServerPowerShell
{
    /// <summary>Las marcas por las que la salida se interpreta sin importar qué banner, aviso o perfil se cuele antes o después.</summary>
    public const string MarcaHuella = "ORBIT-SQL-HUELLA=";
    /// <summary>
    /// Parsing is a prefix match (StartsWith), so no marker may be a prefix of another. Otherwise a
    /// line for one marker could be read as another's value.
    /// </summary>
    public const string MarcaCertificado = "ORBIT-SQL-CERTIFICADO=";
    public const string MarcaTcp = "ORBIT-SQL-TCP=";
    public const string MarcaPuertoFijo = "ORBIT-SQL-PUERTOFIJO=";
    public const string MarcaPuertoDinamico = "ORBIT-SQL-PUERTODINAMICO=";
    public const string MarcaFirewall = "ORBIT-SQL-FIREWALL=";
    public const string MarcaAce = "ORBIT-SQL-ACE=";

    /// <summary>
    /// These values must match, character for character, the words the ACE script writes and the
    /// cases in InterpretarAce. A new value added only here falls into the switch's throwing
    /// branch.
    /// </summary>
    public const string AceAplicada = "aplicada";
    public const string AceYaEstaba = "ya-estaba";
    public const string AceSinCuenta = "sin-cuenta-de-servicio";
    public const string AceSinCertificado = "sin-certificado";
    public const string AceSinClavePrivada = "sin-clave-privada";
    public const string AceSinContenedor = "sin-contenedor";
    public const string AceSinArchivo = "sin-archivo-de-clave";
    public const string AceNoQuedo = "no-quedo";

    /// <summary>La raíz del registro por instancia de SQL Server.</summary>
    private const string RaizDeLaInstancia = @"HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\";

    /// <summary>La cola fija de la ruta.</summary>
    private const string ColaDeLaInstancia = @"\MSSQLServer\SuperSocketNetLib";

    /// <summary>
    /// This is the registry value name under the instance path. The same constant is used for
    /// reading, writing and the property access, so they stay in step.
    /// </summary>
    private const string ValorDelCertificado = "Certificate";

    /// <summary>El tope de espera, en segundos, para que el servicio vuelva a Running después del reinicio.</summary>
    private const int TopeDeEsperaEnSegundos = 40;

    /// <summary>La pausa final tras el reinicio: que el servicio cuente como arrancado no dice que ya esté cargado.</summary>
    private const int GraciaEnSegundos = 6;

    /// <summary>
    /// With 'Stop', any cmdlet error ends the script with a failure instead of letting it go on to
    /// print a marker. Reads where absence is expected opt out with -ErrorAction SilentlyContinue.
    /// De64 is the only way data enters the scripts, so every builder must prepend this block.
    /// </summary>
    private const string Base =
        "$ErrorActionPreference = 'Stop'\r\n"
        + "function De64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }";

    /// <summary>
    /// A null value is sent as the Base-64 of an empty string, so De64 in the script returns ""
    /// rather than the script failing to parse.
    /// </summary>
    private static string B64(string valor) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(valor ?? string.Empty));

    /// <summary>
    /// La ruta de registro de la instancia. El nombre de la instancia viaja en Base-64 y se decodifica dentro del script.
    /// </summary>
    static string RutaDeLaInstancia(string instanceRegistryKey)
    {
        // This builds a PowerShell expression, not a literal path. For example, the root + (De64
        // '...') + the tail is joined when the script runs. A quote or other special character in
        // the instance key therefore cannot break the script's syntax.
        return "'" + RaizDeLaInstancia + "' + (De64 '" + B64(instanceRegistryKey) + "') + '" + ColaDeLaInstancia + "'";
    }


    /// <summary>
    /// Importa el PFX al almacén de la máquina, con la llave persistida en el almacén de la máquina, y devuelve la huella marcada.
    /// </summary>
    public static string ImportarPfx(byte[] pfxBytes, string password) =>
        Base + "\r\n"
        + "$__bytes = [Convert]::FromBase64String('" + Convert.ToBase64String(pfxBytes) + "')\r\n"
        + "$__clave = De64 '" + B64(password) + "'\r\n"
        + "$__flags = [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::PersistKeySet -bor [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::MachineKeySet\r\n"
        + "$__cert = New-Object Security.Cryptography.X509Certificates.X509Certificate2 -ArgumentList $__bytes, $__clave, $__flags\r\n"
        + "$__almacen = New-Object Security.Cryptography.X509Certificates.X509Store 'My','LocalMachine'\r\n"
        + "$__almacen.Open('ReadWrite')\r\n"
        + "try { $__almacen.Add($__cert) } finally { $__almacen.Close() }\r\n"
        + "'" + MarcaHuella + "' + $__cert.Thumbprint";

    /// <summary>
    /// De la salida del script se toma SOLO lo que viene marcado, y si eso falta la lectura se cae: un banner del intérprete no puede llegar como si fuera la huella.
    /// </summary>
    public static string InterpretarHuella(string salida)
    {
        var huella = ValorDe(salida, MarcaHuella);
        // An empty thumbprint is rejected as well as a missing one, because "" would later be
        // written to the instance registry as the certificate.
        if (huella is null || huella.Length == 0)
            throw new InvalidOperationException(
                "El servidor administrado no devolvió ningún thumbprint marcado al importar el certificado en el almacén de la máquina. "
                + "La salida del script no se toma como huella: un banner del intérprete quedaría guardado como si fuera el certificado "
                + "desplegado, y es lo que después se escribe en el registro de la instancia.");
        // The thumbprint comes back as the store reported it. It is normalized only when written
        // to the registry, in NormalizarParaElRegistro.
        return huella;
    }

    /// <summary>
    /// Lee el certificado que la instancia tiene configurado hoy, para poder devolvérselo al volver atrás.
    /// </summary>
    public static string LeerCertificadoDeLaInstancia(string instanceRegistryKey) =>
        Base + "\r\n"
        + "$__ruta = " + RutaDeLaInstancia(instanceRegistryKey) + "\r\n"
        + "$__prop = Get-ItemProperty -LiteralPath $__ruta -Name '" + ValorDelCertificado + "' -ErrorAction SilentlyContinue\r\n"
        + "'" + MarcaCertificado + "' + $(if ($__prop) { $__prop." + ValorDelCertificado + " } else { '' })";

    /// <summary>
    /// null es que la instancia no tenía configurado el valor —la marca vino vacía—; si la marca no vino, la lectura se cae en vez de tomarse por «no tenía ninguno».
    /// </summary>
    public static string? InterpretarCertificadoDeLaInstancia(string salida)
    {
        // Only a missing marker is an error. The script writes the marker even when the property
        // does not exist, so "marker present but empty" really means the instance had no
        // certificate configured.
        var valor = ValorDe(salida, MarcaCertificado);
        if (valor is null)
            throw new InvalidOperationException(
                "El servidor administrado no contestó qué certificado tiene configurado hoy la instancia de SQL Server, "
                + "así que el respaldo no puede afirmarlo. No se toma por «no tenía ninguno»: esa respuesta también viene marcada, "
                + "y con ella el rollback borraría el certificado que el cliente ya tenía.");
        // "" becomes null so that callers can tell "no previous certificate" from a real
        // thumbprint when rolling back.
        return valor.Length == 0 ? null : valor;
    }

    /// <summary>
    /// Escribe la huella en el registro de la instancia, normalizada: sin espacios y en minúsculas.
    /// </summary>
    public static string EscribirCertificadoEnLaInstancia(string instanceRegistryKey, string thumbprint) =>
        Base + "\r\n"
        + "$__ruta = " + RutaDeLaInstancia(instanceRegistryKey) + "\r\n"
        + "$__huella = De64 '" + B64(NormalizarParaElRegistro(thumbprint)) + "'\r\n"
        + "Set-ItemProperty -LiteralPath $__ruta -Name '" + ValorDelCertificado + "' -Value $__huella -Type String";

    /// <summary>
    /// Removes all whitespace and lowercases. For example, "AB CD 12\t" becomes "abcd12". A null
    /// input gives "".
    /// </summary>
    public static string NormalizarParaElRegistro(string thumbprint) =>
        new string((thumbprint ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Apunta los dependientes que estaban Running, reinicia el servicio con -Force y les devuelve la marcha. Espera hasta TopeDeEsperaEnSegundos a que el servicio vuelva a Running, con una lectura nueva en cada vuelta, y falla si no volvió o si algún dependiente que corría no arrancó.
    /// </summary>
    public static string ReiniciarServicio(string serviceName) =>
        Base + "\r\n"
        + "$__svc = De64 '" + B64(serviceName) + "'\r\n"
        + "$__dep = @((Get-Service -Name $__svc).DependentServices | Where-Object { $_.Status -eq 'Running' } | ForEach-Object { $_.Name })\r\n"
        + "Restart-Service -Name $__svc -Force\r\n"
        + "$__caidos = @()\r\n"
        + "foreach ($__d in $__dep) { try { Start-Service -Name $__d -ErrorAction Stop } catch { $__caidos = $__caidos + $__d } }\r\n"
        + "$__n = 0\r\n"
        + "while ($__n -lt " + TopeDeEsperaEnSegundos + " -and (Get-Service -Name $__svc).Status -ne 'Running') { Start-Sleep -Seconds 1; $__n = $__n + 1 }\r\n"
        + "if ((Get-Service -Name $__svc).Status -ne 'Running') { throw ('El servicio ' + $__svc + ' no volvio a Running ' + $__n + ' segundos despues del reinicio.') }\r\n"
        + "if ($__caidos.Count -gt 0) { throw ('El servicio ' + $__svc + ' volvio, pero estos dependientes que corrian antes no: ' + ($__caidos -join ', ') + '.') }\r\n"
        + "Start-Sleep -Seconds " + GraciaEnSegundos;

    // ----- La red de la instancia -----

    /// <summary>
    /// Lee si el TCP de la instancia está habilitado, sus puertos fijo y dinámico, y si una regla de firewall entrante habilitada permite el puerto fijo.
    ///
    /// La regla se busca por el puerto, no por el nombre, y solo cuenta si no está restringida por programa, paquete ni servicio.
    /// </summary>
    public static string LeerEstadoDeRed(string instanceRegistryKey) =>
        Base + "\r\n"
        + "$__ruta = " + RutaDeLaInstancia(instanceRegistryKey) + "\r\n"
        + "$__tcp = Get-ItemProperty -LiteralPath ($__ruta + '\\Tcp') -Name 'Enabled' -ErrorAction SilentlyContinue\r\n"
        + "'" + MarcaTcp + "' + $(if ($__tcp) { [string]$__tcp.Enabled } else { '' })\r\n"
        + "$__ipall = Get-ItemProperty -LiteralPath ($__ruta + '\\Tcp\\IPAll') -ErrorAction SilentlyContinue\r\n"
        + "$__fijo = $(if ($__ipall) { ([string]$__ipall.TcpPort).Trim() } else { '' })\r\n"
        + "$__din = $(if ($__ipall) { ([string]$__ipall.TcpDynamicPorts).Trim() } else { '' })\r\n"
        + "'" + MarcaPuertoFijo + "' + $__fijo\r\n"
        + "'" + MarcaPuertoDinamico + "' + $__din\r\n"
        + "$__abren = @()\r\n"
        + "if ($__fijo) { $__abren = @(Get-NetFirewallPortFilter -ErrorAction SilentlyContinue | Where-Object { $_.Protocol -eq 'TCP' -and ($_.LocalPort -contains $__fijo -or $_.LocalPort -eq 'Any') } | Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' -and $_.Action -eq 'Allow' } | Where-Object { $__regla = $_; $__prog = ($__regla | Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue); $__srv = ($__regla | Get-NetFirewallServiceFilter -ErrorAction SilentlyContinue); $null -ne $__prog -and $null -ne $__srv -and $__prog.Program -eq 'Any' -and ($null -eq $__prog.Package -or $__prog.Package -eq 'Any') -and $__srv.Service -eq 'Any' }) }\r\n"
        + "'" + MarcaFirewall + "' + $(if ($__abren.Count -gt 0) { '1' } else { '0' })";

    /// <summary>
    /// Un puerto fijo vacío o que no es un número positivo queda en null. Una marca que no vino —como con el certificado— se cae.
    /// </summary>
    public static EstadoDeRed InterpretarEstadoDeRed(string salida)
    {
        // The script always writes all four markers, including empty ones. If any of them is
        // missing, the output was cut off or came from something else.
        var habilitado = ValorDe(salida, MarcaTcp);
        var fijo = ValorDe(salida, MarcaPuertoFijo);
        var dinamico = ValorDe(salida, MarcaPuertoDinamico);
        var firewall = ValorDe(salida, MarcaFirewall);
        // Each null check covers a marker that did not arrive. An empty value does not fail here;
        // it is interpreted below.
        if (habilitado is null || fijo is null || dinamico is null || firewall is null)
            throw new InvalidOperationException(
                "El servidor administrado no contestó el estado de red de la instancia de SQL Server, así que el despliegue no puede saber qué le falta. "
                + "No se toma por «no tiene nada configurado»: con esa lectura el producto le habilitaría el TCP y le abriría el firewall a un servidor del que no leyó nada, que es exponer la base de datos a la red sin haber medido si hacía falta.");
        // A fixed port must parse and be greater than zero. For example, "1433" gives 1433, while
        // "", "0" or "abc" give null. int.TryParse also rejects a list such as "1433,1434".
        var puerto = int.TryParse(fijo, out var p) && p > 0 ? (int?)p : null;
        // TCP counts as enabled only when the value is exactly "1". A DWord 1 converted to a
        // string gives "1", and a missing value gives "", which is false. Any non-empty
        // dynamic-port text counts as dynamic ports being set. The firewall flag is exactly "1" or
        // "0" as the script writes it.
        return new EstadoDeRed(habilitado == "1", puerto, dinamico.Length > 0, firewall == "1");
    }

    /// <summary>Habilita o deshabilita el TCP de la instancia.</summary>
    public static string EscribirTcpHabilitado(string instanceRegistryKey, bool habilitado) =>
        Base + "\r\n"
        + "$__ruta = " + RutaDeLaInstancia(instanceRegistryKey) + "\r\n"
        + "Set-ItemProperty -LiteralPath ($__ruta + '\\Tcp') -Name 'Enabled' -Value " + (habilitado ? 1 : 0) + " -Type DWord";

    /// <summary>Abre el puerto TCP con una regla entrante para todos los perfiles.</summary>
    public static string AbrirFirewall(int puerto) =>
        Base + "\r\n"
        + "$__nombre = De64 '" + B64(NombreDeLaRegla(puerto)) + "'\r\n"
        + "New-NetFirewallRule -DisplayName $__nombre -Direction Inbound -Action Allow -Protocol TCP -LocalPort " + puerto.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -Profile Any | Out-Null";

    /// <summary>El nombre visible de la regla de firewall para el puerto.</summary>
    static string NombreDeLaRegla(int puerto) =>
        "Orbit - SQL Server TLS (TCP " + puerto.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// Concede a la cuenta del servicio la lectura del archivo de la llave privada del certificado, si no la tenía, y devuelve marcado el resultado: aplicada, ya estaba, no quedó, o la causa por la que no pudo intentarse.
    /// </summary>
    public static string OtorgarLecturaDeLaClave(string storeThumbprint, string serviceName) =>
        Base + "\r\n"
        + "$__svc = De64 '" + B64(serviceName) + "'\r\n"
        + "$__huella = De64 '" + B64(storeThumbprint) + "'\r\n"
        + "$__lee = [Security.AccessControl.FileSystemRights]::Read\r\n"
        + "$__datos = [Environment]::GetFolderPath('CommonApplicationData')\r\n"
        + "$__cuenta = (Get-ItemProperty -LiteralPath ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\' + $__svc) -Name 'ObjectName' -ErrorAction SilentlyContinue).ObjectName\r\n"
        + "if ($__cuenta -eq 'LocalSystem') { $__cuenta = 'NT AUTHORITY\\SYSTEM' }\r\n"
        + "$__sid = $null\r\n"
        + "if ($__cuenta) { try { $__sid = (New-Object Security.Principal.NTAccount($__cuenta)).Translate([Security.Principal.SecurityIdentifier]) } catch { } }\r\n"
        + "if (-not $__sid) { '" + MarcaAce + AceSinCuenta + "'; exit 0 }\r\n"
        + "$__cert = Get-Item -LiteralPath ('Cert:\\LocalMachine\\My\\' + $__huella) -ErrorAction SilentlyContinue\r\n"
        + "if (-not $__cert) { '" + MarcaAce + AceSinCertificado + "'; exit 0 }\r\n"
        + "if (-not $__cert.HasPrivateKey) { '" + MarcaAce + AceSinClavePrivada + "'; exit 0 }\r\n"
        + "$__nombre = $null\r\n"
        + "try { $__nombre = $__cert.PrivateKey.CspKeyContainerInfo.UniqueKeyContainerName } catch { }\r\n"
        + "if (-not $__nombre) { try { $__nombre = [Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($__cert).Key.UniqueName } catch { } }\r\n"
        + "if (-not $__nombre) { try { $__nombre = [Security.Cryptography.X509Certificates.ECDsaCertificateExtensions]::GetECDsaPrivateKey($__cert).Key.UniqueName } catch { } }\r\n"
        + "if (-not $__nombre) { '" + MarcaAce + AceSinContenedor + "'; exit 0 }\r\n"
        + "$__ruta = $null\r\n"
        + "foreach ($__d in @(($__datos + '\\Microsoft\\Crypto\\RSA\\MachineKeys'), ($__datos + '\\Microsoft\\Crypto\\Keys'))) { if (-not $__ruta -and (Test-Path -LiteralPath (Join-Path $__d $__nombre))) { $__ruta = Join-Path $__d $__nombre } }\r\n"
        + "if (-not $__ruta) { '" + MarcaAce + AceSinArchivo + "'; exit 0 }\r\n"
        + "$__acl = (New-Object IO.FileInfo($__ruta)).GetAccessControl([Security.AccessControl.AccessControlSections]::Access)\r\n"
        + "$__ya = @($__acl.GetAccessRules($true, $true, [Security.Principal.SecurityIdentifier]) | Where-Object { $_.IdentityReference.Value -eq $__sid.Value -and $_.AccessControlType -eq 'Allow' -and ([int]$_.FileSystemRights -band [int]$__lee) -eq [int]$__lee }).Count -gt 0\r\n"
        + "if (-not $__ya) { $__acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($__sid, $__lee, 'Allow'))); (New-Object IO.FileInfo($__ruta)).SetAccessControl($__acl) }\r\n"
        + "$__post = @((New-Object IO.FileInfo($__ruta)).GetAccessControl([Security.AccessControl.AccessControlSections]::Access).GetAccessRules($true, $true, [Security.Principal.SecurityIdentifier]) | Where-Object { $_.IdentityReference.Value -eq $__sid.Value -and $_.AccessControlType -eq 'Allow' -and ([int]$_.FileSystemRights -band [int]$__lee) -eq [int]$__lee }).Count\r\n"
        + "'" + MarcaAce + "' + $(if ($__post -lt 1) { '" + AceNoQuedo + "' } elseif ($__ya) { '" + AceYaEstaba + "' } else { '" + AceAplicada + "' })";

    /// <summary>
    /// Retorna true cuando la ACE queda presente (ya estaba o se puso) y false con cualquiera de las causas marcadas. Una respuesta sin marca conocida se cae.
    /// </summary>
    public static bool InterpretarAce(string salida) =>
        ValorDe(salida, MarcaAce) switch
        {
            AceAplicada or AceYaEstaba => true,
            AceNoQuedo => false,
            AceSinCuenta => false,
            AceSinCertificado => false,
            AceSinClavePrivada => false,
            AceSinContenedor => false,
            AceSinArchivo => false,
            _ => throw new InvalidOperationException(
                "El servidor administrado no contestó si la cuenta del servicio de SQL Server puede leer la llave privada del certificado. "
                + "No se toma por «no se pudo»: esa respuesta también viene marcada, y sin esa lectura el despliegue no sabe si dejó a la "
                + "instancia lista o si la dejó sin poder arrancar."),
        };


    /// <summary>El valor detrás de una marca conocida. Null cuando el script no la escribió.</summary>
    private static string? ValorDe(string salida, string marca)
    {
        // Splitting on '\n' alone works for CRLF output too, because the Trim below removes the
        // trailing '\r'. The first line that starts with the marker wins, so a repeated marker
        // later in the output is ignored.
        foreach (var linea in salida.Split('\n'))
        {
            // Trimming before the prefix test lets a marker still match when the host indents the
            // line or pads it with spaces.
            var limpia = linea.Trim();
            if (!limpia.StartsWith(marca, StringComparison.Ordinal))
                continue;
            // A marker with nothing after it yields an empty string, not null. Callers rely on
            // that difference: null means the script never wrote the marker, and "" means it wrote
            // the marker with an empty value.
            return limpia[marca.Length..].Trim();
        }
        return null;
    }
}
