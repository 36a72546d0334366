// Part of the stubs/WinRm stand-in (a Windows host over WinRM): an enterprise CA (AD CS) on the host, as certreq and
// certutil reach it: its name (the config string is "<computer>\<name>"), its key and certificate, the templates it
// issues, and the requests it has answered (serial, template, revocation). It answers while its service CertSvc runs.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WinRm;

public sealed class EstadoDeAdCs
{
    public const string Servicio = "CertSvc";

    public string Nombre { get; set; } = "Orbit-Issuing-CA";

    /// <summary>The CA's certificate with its key, PKCS#12 without password (base64); made on first use when empty.</summary>
    public string Pfx { get; set; } = "";

    /// <summary>The certificate templates this CA is set to issue.</summary>
    public List<string> Plantillas { get; set; } = ["WebServer"];

    public int SiguientePedido { get; set; } = 1;

    public List<PedidoDeAdCs> Pedidos { get; set; } = [];

    /// <summary>The CA's certificate and key (made and kept when the state has none).</summary>
    public X509Certificate2 Certificado()
    {
        if (Pfx.Length == 0)
        {
            using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var pedido = new CertificateRequest("CN=" + Nombre, llave, HashAlgorithmName.SHA256);
            pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            pedido.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Pfx = Convert.ToBase64String(ca.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>Signs the PKCS#10 request for a year, with the template's name in its extension (1.3.6.1.4.1.311.20.2), and records it.</summary>
    public PedidoDeAdCs Emitir(byte[] csr, string plantilla)
    {
        using var ca = Certificado();
        using var llave = ca.GetECDsaPrivateKey()!;
        var pedido = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        // Certificate Template Name: a BMPString (UTF-16BE) of the template.
        var nombre = Encoding.BigEndianUnicode.GetBytes(plantilla);
        pedido.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.311.20.2", [0x1E, (byte)nombre.Length, .. nombre], false));
        var serie = RandomNumberGenerator.GetBytes(10);
        serie[0] &= 0x7F;
        using var emitido = pedido.Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(llave),
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serie);
        var registro = new PedidoDeAdCs
        {
            RequestId = SiguientePedido++,
            Plantilla = plantilla,
            Serie = emitido.SerialNumber,
            Certificado = Convert.ToBase64String(emitido.RawData),
        };
        Pedidos.Add(registro);
        return registro;
    }
}

public sealed class PedidoDeAdCs
{
    public int RequestId { get; set; }
    public string Plantilla { get; set; } = "";

    /// <summary>Hex, as certutil shows it.</summary>
    public string Serie { get; set; } = "";

    /// <summary>The issued certificate (DER, base64).</summary>
    public string Certificado { get; set; } = "";

    /// <summary>The CRL reason it was revoked with, or null.</summary>
    public int? Revocado { get; set; }
}
