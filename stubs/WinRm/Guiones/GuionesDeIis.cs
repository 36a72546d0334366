// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the scripts of 007's IisPowerShell (every one starts
// with its Preamble, which loads Microsoft.Web.Administration). IIS keeps sites and bindings; the certificate of an
// https binding lives in http.sys, one entry per address:port (or per host:port with SNI), so binding a name without
// SNI changes what every other non-SNI binding on that address and port serves, as on a real host.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WinRm;

internal sealed class GuionesDeIis : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (!guion.Contains(@"inetsrv\Microsoft.Web.Administration.dll")) return null;
        if (host.Estado.Iis is not { } iis) return new Salida(67);

        var valores = Texto.De64(guion);
        var puerto = Regex.Match(guion, @"EndPoint\.Port -eq (\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;

        if (guion.Contains("foreach ($site in $sm.Sites)")) return Enumerar(iis);
        if (guion.Contains("X509KeyStorageFlags]::PersistKeySet")) return new Salida(0, host.Importar(Texto.Bytes(guion), valores[0]) + "\r\n");
        if (guion.Contains("FindByThumbprint")) return Sha256(host, valores[0]);

        var sitio = iis.Sites.FirstOrDefault(s => string.Equals(s.Name, valores[0], StringComparison.OrdinalIgnoreCase));
        if (guion.Contains("$site.Bindings.Add("))
        {
            if (sitio is null) return SinSitio(valores[0]);
            var sni = Regex.Match(guion, @"if \(\$(true|false)\) \{").Groups[1].Value == "true";
            if (sni && !iis.Sni) return new Salida(68);
            return Enlazar(host, iis, sitio, valores[1], puerto, valores[2], sni);
        }
        if (guion.Contains("$site.Bindings.Remove($viejo)"))
        {
            if (sitio is null) return SinSitio(valores[0]);
            if (Propio(sitio, valores[1], puerto) is { } viejo) Quitar(iis, sitio, viejo);
            return new Salida(0);
        }
        if (guion.Contains("[BitConverter]::ToString($b.CertificateHash)"))
        {
            if (sitio is null) return new Salida(65);
            return Propio(sitio, valores[1], puerto) is { } b && iis.SslCert.TryGetValue(b.EntradaSsl, out var huella)
                ? new Salida(0, huella + "\r\n")
                : new Salida(66);
        }
        if (guion.Contains("if (-not $sm.Sites[$sitio]) { exit 65 }")) return new Salida(sitio is null ? 65 : 0);
        return null;
    }

    private static Salida Enumerar(IisDelHost iis)
    {
        var salida = new StringBuilder();
        foreach (var sitio in iis.Sites)
            foreach (var b in sitio.Bindings.Where(b => b.Protocol == "https" && b.Port > 0))
                salida.Append($"BINDING {Texto.A64(sitio.Name)}|{Texto.A64(b.Host)}|{b.Port}|{(b.EsSni ? 1 : 0)}|{Texto.A64(b.Direccion)}|{iis.SslCert.GetValueOrDefault(b.EntradaSsl)}\r\n");
        return new Salida(0, salida.ToString());
    }

    private static Salida Sha256(HostDeWindows host, string huella)
    {
        var guardado = host.EnMy(huella);
        if (guardado is null) return new Salida(1, "", "El certificado del binding no esta en LocalMachine/My.\r\n");
        using var cert = guardado.Cargar();
        return new Salida(0, Convert.ToHexString(SHA256.HashData(cert.RawData)) + "\r\n");
    }

    /// <summary>Bindings.Remove of the name's binding, Bindings.Add("*:port:host", hash, 'My', flags), CommitChanges.</summary>
    private static Salida Enlazar(HostDeWindows host, IisDelHost iis, SitioDeIis sitio, string nombre, int puerto, string huella, bool sni)
    {
        // http.sys refuses a hash that is not in the store (ERROR_NO_SUCH_LOGON_SESSION), and nothing is committed.
        if (host.EnMy(huella) is null)
            return new Salida(1, "", "A specified logon session does not exist. It may already have been terminated. (Exception from HRESULT: 0x80070520)\r\n");
        if (Propio(sitio, nombre, puerto) is { } viejo) Quitar(iis, sitio, viejo);
        var nuevo = new BindingDeIis { Protocol = "https", BindingInformation = $"*:{puerto}:{nombre}", SslFlags = sni ? 1 : 0 };
        sitio.Bindings.Add(nuevo);
        iis.SslCert[nuevo.EntradaSsl] = huella.ToUpperInvariant();
        return new Salida(0);
    }

    /// <summary>The binding goes, and its http.sys entry with it when no other binding uses that entry.</summary>
    private static void Quitar(IisDelHost iis, SitioDeIis sitio, BindingDeIis binding)
    {
        sitio.Bindings.Remove(binding);
        if (!iis.Sites.SelectMany(s => s.Bindings).Any(b => b.Protocol == "https" && b.EntradaSsl == binding.EntradaSsl))
            iis.SslCert.Remove(binding.EntradaSsl);
    }

    private static BindingDeIis? Propio(SitioDeIis sitio, string nombre, int puerto)
        => sitio.Bindings.FirstOrDefault(b => b.Protocol == "https" && b.Port == puerto && string.Equals(b.Host, nombre, StringComparison.OrdinalIgnoreCase));

    private static Salida SinSitio(string sitio) => new(1, "", $"El sitio de IIS '{sitio}' no existe en este servidor.\r\n");
}
