// Part of the stubs/WinRm stand-in (a Windows host over WinRM): Cerberus FTP Server as its files keep it, under
// C:\ProgramData\Cerberus LLC\Cerberus FTP Server: settings.xml (its <secure> block names the certificate and key
// files the FTPS service loads when it starts; its blockList holds the anti-abuse rules), ip_access_*.xml (blocked and
// allowed addresses), certificates\. The service is a host service whose Tls.Origen is "cerberus:<settings.xml>".
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace WinRm;

public static class Cerberus
{
    public const string Carpeta = @"C:\ProgramData\Cerberus LLC\Cerberus FTP Server";
    public const string Settings = Carpeta + @"\settings.xml";

    /// <summary>The four values of the secure block: certificateFile, privateKeyFile, CACertificatesFile, privateKeyPasswordEnc.</summary>
    public static readonly string[] DelPar = ["certificateFile", "privateKeyFile", "CACertificatesFile", "privateKeyPasswordEnc"];

    /// <summary>What the FTPS service loads at start: the certificate and key files settings.xml names.</summary>
    public static X509Certificate2 AlArrancar(HostDeWindows host, string settings)
    {
        var par = Par(host, settings);
        if (par[0].Length == 0 || par[1].Length == 0)
            throw new InvalidOperationException("settings.xml no nombra el certificado y la llave del FTPS.");
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(host.Local(par[0])), File.ReadAllText(host.Local(par[1])));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>The secure block's pair in <paramref name="settings"/> (a Windows path); throws when it has not exactly one secure block.</summary>
    public static string[] Par(HostDeWindows host, string settings)
    {
        var secure = Secure(XDocument.Load(host.Local(settings)));
        return DelPar.Select(n => secure.Elements(n).Single().Value).ToArray();
    }

    /// <summary>Writes the four values into the secure block of <paramref name="settings"/>.</summary>
    public static void Escribir(HostDeWindows host, string settings, string[] par)
    {
        var local = host.Local(settings);
        var xml = XDocument.Load(local, LoadOptions.PreserveWhitespace);
        var secure = Secure(xml);
        for (var i = 0; i < DelPar.Length; i++) secure.Elements(DelPar[i]).Single().Value = par[i];
        xml.Save(local, SaveOptions.DisableFormatting);
    }

    private static XElement Secure(XDocument xml)
        => xml.Descendants("secure").SingleOrDefault() ?? throw new InvalidOperationException("ORBIT: settings.xml no tiene un unico bloque secure.");

    /// <summary>The Windows path of a file in Cerberus's folder.</summary>
    public static string Ruta(params string[] partes) => string.Join('\\', [Carpeta, .. partes]);
}
