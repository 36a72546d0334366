// Part of the stubs/WinRm stand-in (a Windows host over WinRM): what SQL Server adds to the host's state, and the
// certificate an instance loads when its service starts. The instances are registry values, as on Windows (Instance
// Names\SQL\<name> = <id>; under <id>\MSSQLServer\SuperSocketNetLib: Certificate, Tcp\Enabled, Tcp\IPAll\TcpPort and
// TcpDynamicPorts; the service's account in Services\<svc>\ObjectName); the services and the firewall are the host's.
// What is kept here is who may read each machine key: the ACL of its file under MachineKeys.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WinRm;

public sealed class EstadoDeSqlServer
{
    public const string Raiz = @"HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\";
    public const string Instancias = Raiz + @"Instance Names\SQL\";

    /// <summary>SYSTEM and Administrators read every machine key (the ACL an import gives the key file).</summary>
    public static readonly string[] SiempreLeen = [@"NT AUTHORITY\SYSTEM", @"BUILTIN\Administrators"];

    /// <summary>Thumbprint of a key in LocalMachine\My → the accounts its key file grants read to, besides <see cref="SiempreLeen"/>.</summary>
    public Dictionary<string, List<string>> LectoresDeLlaves { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The SuperSocketNetLib key of an instance id.</summary>
    public static string Red(string id) => Raiz + id + @"\MSSQLServer\SuperSocketNetLib";

    /// <summary>The account the service runs as (ObjectName; LocalSystem is SYSTEM), or null.</summary>
    public static string? Cuenta(HostDeWindows host, string servicio)
    {
        var cuenta = host.Estado.Registro.GetValueOrDefault(@"HKLM:\SYSTEM\CurrentControlSet\Services\" + servicio + @"\ObjectName");
        return string.Equals(cuenta, "LocalSystem", StringComparison.OrdinalIgnoreCase) ? SiempreLeen[0] : cuenta;
    }

    public bool PuedeLeer(string huella, string cuenta)
        => SiempreLeen.Contains(cuenta, StringComparer.OrdinalIgnoreCase)
           || (LectoresDeLlaves.TryGetValue(huella, out var lectores) && lectores.Contains(cuenta, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// What an instance's service loads when it starts (<see cref="TlsDelServicio.Origen"/> "registro:&lt;value&gt;"):
    /// the certificate of LocalMachine\My whose thumbprint the registry value names, when the service's account can
    /// read its key; with the value empty, SQL Server's own self-signed fallback. Otherwise the service does not start.
    /// </summary>
    public static X509Certificate2 AlArrancar(HostDeWindows host, ServicioDelHost servicio, string valor)
    {
        var huella = host.Estado.Registro.GetValueOrDefault(valor) ?? "";
        if (huella.Length == 0) return Autofirmado();
        var guardado = host.EnMy(huella)
            ?? throw new InvalidOperationException($"The server could not load the certificate it needs to initiate an SSL connection: '{huella}' is not in LocalMachine\\My.");
        var cert = guardado.Cargar();
        if (!cert.HasPrivateKey)
            throw new InvalidOperationException($"The certificate '{huella}' has no private key.");
        if (Cuenta(host, servicio.Name) is not { } cuenta || !host.Estado.SqlServer.PuedeLeer(guardado.Thumbprint, cuenta))
            throw new UnauthorizedAccessException($"The service account of {servicio.Name} cannot read the private key of '{huella}' (0x8009030d).");
        return cert;
    }

    private static X509Certificate2 Autofirmado()
    {
        using var llave = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=SSL_Self_Signed_Fallback", llave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }
}
