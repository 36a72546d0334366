// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the host's state, kept in the directory given on the
// command line. host.json holds what is not a file (certificate stores, IIS sites and bindings with http.sys's SSL
// entries, services with their status, dependents and the TLS they serve, registry values, firewall rules); the
// host's files live under files/<drive>/… (C:\tomcat\conf\orbit.p12 is files/C/tomcat/conf/orbit.p12).
// Every script changes this state as it would change a Windows host, and it is written back after each one.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinRm;

public sealed class EstadoDelHost
{
    public string ComputerName { get; set; } = "WINHOST";

    /// <summary>IIS, or null when the Web Server role is not installed (the scripts exit 67).</summary>
    public IisDelHost? Iis { get; set; }

    /// <summary>LocalMachine stores by name ("My", "CA"): the certificates in them.</summary>
    public Dictionary<string, List<CertificadoGuardado>> Almacenes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<ServicioDelHost> Servicios { get; set; } = [];

    /// <summary>Registry values by full path (HKLM:\…\Key\Value).</summary>
    public Dictionary<string, string> Registro { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<ReglaDeFirewall> Firewall { get; set; } = [];

    /// <summary>SQL Server's key ACLs, the AD CS CA (null: none), Hyper-V (null: no role); the interfaces' addresses.</summary>
    public EstadoDeSqlServer SqlServer { get; set; } = new();
    public EstadoDeAdCs? AdCs { get; set; }
    public EstadoDeHyperV? HyperV { get; set; }
    public List<string> Direcciones { get; set; } = ["127.0.0.1", "::1"];
}

public sealed class IisDelHost
{
    /// <summary>IIS 8 or later: SslFlags has Sni.</summary>
    public bool Sni { get; set; } = true;

    public List<SitioDeIis> Sites { get; set; } = [];

    /// <summary>http.sys's SSL entries: "0.0.0.0:443" (an address) or "host:443" (SNI) → the SHA-1 thumbprint bound.</summary>
    public Dictionary<string, string> SslCert { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SitioDeIis
{
    public string Name { get; set; } = "";
    public List<BindingDeIis> Bindings { get; set; } = [];
}

public sealed class BindingDeIis
{
    public string Protocol { get; set; } = "https";

    /// <summary>"address:port:host"; "*" is every address.</summary>
    public string BindingInformation { get; set; } = "";

    /// <summary>1 = Sni.</summary>
    public int SslFlags { get; set; }

    [JsonIgnore]
    public string Direccion => BindingInformation.Split(':')[0] is "*" or "" ? "0.0.0.0" : BindingInformation.Split(':')[0];
    [JsonIgnore]
    public int Port => int.TryParse(BindingInformation.Split(':').ElementAtOrDefault(1), out var p) ? p : 0;
    [JsonIgnore]
    public string Host => BindingInformation.Split(':').ElementAtOrDefault(2) ?? "";
    [JsonIgnore]
    public bool EsSni => (SslFlags & 1) == 1;

    /// <summary>The http.sys entry that serves this binding's certificate.</summary>
    [JsonIgnore]
    public string EntradaSsl => EsSni ? $"{Host}:{Port}" : $"{Direccion}:{Port}";
}

public sealed class CertificadoGuardado
{
    /// <summary>SHA-1 of the DER, uppercase hex, as Windows names it.</summary>
    public string Thumbprint { get; set; } = "";

    /// <summary>The certificate, and its key when it has one, as a PKCS#12 without password (base64).</summary>
    public string Pfx { get; set; } = "";

    public static CertificadoGuardado De(X509Certificate2 cert) => new()
    {
        Thumbprint = cert.Thumbprint,
        Pfx = Convert.ToBase64String(cert.HasPrivateKey ? cert.Export(X509ContentType.Pfx) : X509CertificateLoader.LoadCertificate(cert.RawData).Export(X509ContentType.Pfx)),
    };

    public X509Certificate2 Cargar() => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(Pfx), null, X509KeyStorageFlags.Exportable);
}

public sealed class ServicioDelHost
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "Running";
    public List<string> DependentServices { get; set; } = [];

    /// <summary>What the service serves over TLS, read from its files when it starts.</summary>
    public TlsDelServicio? Tls { get; set; }

    /// <summary>The certificate read at its last start (PKCS#12, base64): what it serves until it restarts.</summary>
    public string? Cargado { get; set; }
}

public sealed class TlsDelServicio
{
    public int Port { get; set; }

    /// <summary>Where a service keeps its certificate outside its own files (OrigenDelCertificado): "registro:…", "cerberus:…".</summary>
    public string? Origen { get; set; }

    /// <summary>Explicit FTPS: the FTP greeting and AUTH TLS in clear before the TLS.</summary>
    public bool AuthTls { get; set; }

    /// <summary>A PKCS#12 keystore (Tomcat) and its password.</summary>
    public string? Keystore { get; set; }
    public string? KeystorePassword { get; set; }

    /// <summary>PEM certificate and key files (Apache).</summary>
    public string? CertificateFile { get; set; }
    public string? KeyFile { get; set; }
}

public sealed class ReglaDeFirewall
{
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "TCP";
    public int LocalPort { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>The host: its state, its files, and the TLS ports that state binds.</summary>
public sealed class HostDeWindows : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string directorio;

    public HostDeWindows(string directorio)
    {
        this.directorio = Path.GetFullPath(directorio);
        Directory.CreateDirectory(Path.Combine(this.directorio, "files"));
        var archivo = Path.Combine(this.directorio, "host.json");
        Estado = File.Exists(archivo) ? JsonSerializer.Deserialize<EstadoDelHost>(File.ReadAllText(archivo))! : new EstadoDelHost();
        Puertos = new PuertosServidos(Servido) { AntesDelTls = puerto => FtpsExplicito.Para(this, puerto) };
        // Services that run read their certificate at start, as they do when the machine boots.
        foreach (var servicio in Estado.Servicios.Where(s => s.Status == "Running")) Arrancar(servicio);
        Guardar();
    }

    public EstadoDelHost Estado { get; }

    private PuertosServidos Puertos { get; }

    /// <summary>One script at a time changes the host.</summary>
    public object Cerrojo { get; } = new();

    public List<CertificadoGuardado> Almacen(string nombre)
    {
        if (!Estado.Almacenes.TryGetValue(nombre, out var almacen)) Estado.Almacenes[nombre] = almacen = [];
        return almacen;
    }

    /// <summary>Writes host.json back and opens a listener on every port the state now binds.</summary>
    public void Guardar()
    {
        var archivo = Path.Combine(directorio, "host.json");
        File.WriteAllText(archivo + ".tmp", JsonSerializer.Serialize(Estado, Json));
        File.Move(archivo + ".tmp", archivo, overwrite: true);
        foreach (var puerto in PuertosEnUso())
        {
            try { Puertos.Escuchar(puerto); }
            catch (System.Net.Sockets.SocketException e) { Console.Error.WriteLine($"WinRM (stand-in): no se puede escuchar en 127.0.0.1:{puerto}: {e.Message}"); }
        }
    }

    /// <summary>Where a Windows path (C:\a\b) lives in the state directory.</summary>
    public string Local(string rutaDeWindows)
    {
        var ruta = rutaDeWindows.Replace('/', '\\');
        if (ruta.Length < 2 || ruta[1] != ':' || !char.IsAsciiLetter(ruta[0]))
            throw new IOException($"No es una ruta absoluta de Windows: {rutaDeWindows}");
        var partes = ruta[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Any(p => p == ".."))
            throw new IOException($"Ruta no admitida: {rutaDeWindows}");
        return Path.Combine([directorio, "files", char.ToUpperInvariant(ruta[0]).ToString(), .. partes]);
    }

    /// <summary>LocalMachine\My's certificate with that thumbprint, or null.</summary>
    public CertificadoGuardado? EnMy(string huella)
        => Almacen("My").FirstOrDefault(c => string.Equals(c.Thumbprint, huella, StringComparison.OrdinalIgnoreCase));

    /// <summary>The PFX with its password into LocalMachine\My, key kept (PersistKeySet | MachineKeySet): its thumbprint.</summary>
    public string Importar(byte[] pfx, string clave)
    {
        using var cert = X509CertificateLoader.LoadPkcs12(pfx, clave, X509KeyStorageFlags.Exportable);
        var almacen = Almacen("My");
        almacen.RemoveAll(c => string.Equals(c.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase));
        almacen.Add(CertificadoGuardado.De(cert));
        return cert.Thumbprint;
    }

    public ServicioDelHost? Servicio(string nombre)
        => Estado.Servicios.FirstOrDefault(s => string.Equals(s.Name, nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>Stops the service and the dependents that were running (Stop-Service -Force): those dependents.</summary>
    public List<ServicioDelHost> Detener(ServicioDelHost servicio)
    {
        var dependientes = servicio.DependentServices.Select(Servicio).OfType<ServicioDelHost>().Where(d => d.Status == "Running").ToList();
        foreach (var d in dependientes) d.Status = "Stopped";
        servicio.Status = "Stopped";
        return dependientes;
    }

    /// <summary>Starts the service: it reads its certificate from its files, or fails to start.</summary>
    public void Arrancar(ServicioDelHost servicio)
    {
        if (servicio.Tls is { } tls)
        {
            using var cert = CertificadoDeLosArchivos(tls);
            servicio.Cargado = Convert.ToBase64String(cert.Export(X509ContentType.Pfx));
        }
        servicio.Status = "Running";
    }

    /// <summary>What the service's files hold now (what a config test or a start reads).</summary>
    public X509Certificate2 CertificadoDeLosArchivos(TlsDelServicio tls)
    {
        if (tls.Origen is not null) return OrigenDelCertificado.Cargar(this, tls);
        if (tls.Keystore is not null)
        {
            var todos = X509CertificateLoader.LoadPkcs12CollectionFromFile(Local(tls.Keystore), tls.KeystorePassword,
                X509KeyStorageFlags.Exportable);
            return todos.FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new CryptographicException($"El keystore {tls.Keystore} no tiene una entrada con llave.");
        }
        var pem = File.ReadAllText(Local(tls.CertificateFile!));
        var llave = File.ReadAllText(Local(tls.KeyFile!));
        return X509CertificateLoader.LoadPkcs12(X509Certificate2.CreateFromPem(pem, llave).Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    private IEnumerable<int> PuertosEnUso()
        => (Estado.Iis?.Sites.SelectMany(s => s.Bindings).Where(b => b.Protocol == "https").Select(b => b.Port) ?? [])
            .Concat(Estado.Servicios.Where(s => s.Tls is not null).Select(s => s.Tls!.Port))
            .Where(p => p > 0).Distinct();

    /// <summary>
    /// The certificate a client gets on <paramref name="puerto"/> asking for <paramref name="nombre"/> (SNI): http.sys's
    /// SNI entry for the name if an SNI binding has it, else its address entry; else the running service on that port.
    /// </summary>
    private X509Certificate2? Servido(int puerto, string? nombre)
    {
        lock (Cerrojo)
        {
            if (Estado.Iis is { } iis)
            {
                var enlaces = iis.Sites.SelectMany(s => s.Bindings).Where(b => b.Protocol == "https" && b.Port == puerto).ToList();
                var entrada = enlaces.FirstOrDefault(b => b.EsSni && nombre is not null && string.Equals(b.Host, nombre, StringComparison.OrdinalIgnoreCase))?.EntradaSsl
                    ?? enlaces.FirstOrDefault(b => !b.EsSni)?.EntradaSsl;
                if (entrada is not null && iis.SslCert.TryGetValue(entrada, out var huella))
                    return EnMy(huella)?.Cargar();
            }
            var servicio = Estado.Servicios.FirstOrDefault(s => s.Tls?.Port == puerto && s.Status == "Running" && s.Cargado is not null);
            return servicio is null ? null : X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(servicio.Cargado!), null);
        }
    }

    public void Dispose() => Puertos.Dispose();
}
