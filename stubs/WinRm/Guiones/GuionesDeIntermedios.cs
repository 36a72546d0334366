// Part of the stubs/WinRm stand-in (a Windows host over WinRM): Core's IntermediosDeWindows script, which adds the
// chain's intermediates to LocalMachine\CA (by thumbprint, once) and prints how many it added.
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace WinRm;

internal sealed class GuionesDeIntermedios : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (!guion.Contains("X509Store 'CA','LocalMachine'")) return null;
        var lista = Regex.Match(guion, @"foreach \(\$b64 in @\(([^)]*)\)\)").Groups[1].Value;
        var almacen = host.Almacen("CA");
        var agregados = 0;
        foreach (var b64 in Texto.Literales(lista))
        {
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b64));
            if (almacen.Any(c => c.Thumbprint == cert.Thumbprint)) continue;
            almacen.Add(CertificadoGuardado.De(cert));
            agregados++;
        }
        return new Salida(0, agregados + "\r\n");
    }
}
