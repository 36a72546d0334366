using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Security;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// A Windows host for the tests: the stubs/WinRm stand-in started in-process on a state directory the test seeds
/// (host.json and files), with the one WinRM user it accepts; and the connection fields that reach it.
/// </summary>
internal static class WindowsHost
{
    public const string User = @"WEB01\orbit";
    public const string Password = "S3creto-de-WinRM";

    public static async Task<RunningWinRm> StartAsync(string directory, EstadoDelHost state, IReadOnlyDictionary<string, byte[]>? files = null)
    {
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "host.json"), JsonSerializer.Serialize(state));
        foreach (var (path, content) in files ?? new Dictionary<string, byte[]>())
        {
            var local = Path.Combine([directory, "files", path[..1], .. path[3..].Split('\\')]);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            await File.WriteAllBytesAsync(local, content);
        }
        return await WinRmProgram.StartAsync(["--state-dir", directory, "--user", User, "--password", Password]);
    }

    /// <summary>The WinRM fields of a connection to <paramref name="host"/> (HTTPS, its certificate pinned).</summary>
    public static (string ManagementHost, string ManagementPort, string WinRmUsername, string WinRmPassword, string WinRmCertificateThumbprint)
        WinRm(RunningWinRm host) => ("127.0.0.1", host.Port.ToString(), User, Password, host.CertificateSha256);

    /// <summary>A self-signed certificate with its key, as a server of the host already had.</summary>
    public static X509Certificate2 OldCertificate(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    public static string Sha256(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));

    public static Task<string?> ServedAsync(string host, int port)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, CancellationToken.None);
}
