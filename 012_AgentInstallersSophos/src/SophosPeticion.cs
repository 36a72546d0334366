/*
 * Builds the XML bodies for the firewall's API and reads its XML replies. Every request wraps a
 * Login element with the credential's user and password, followed by a Get or a Set. Writes to
 * rules, rule groups and admin settings send back what the matching Get returned, with only the
 * certificate or the security policy list changed, so each write is preceded by its read and parse
 * (ReglasDe, the group helpers, AjustesDe). Certificate names are derived from the site name, or
 * from the rule name and a fingerprint. Three checkers sort replies by their Status codes and the
 * Login status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Agent.Installers.Sophos;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Sophos;

public static class SophosPeticion
{
    // El firewall solo escucha esta ruta.
    public const string Ruta = "/webconsole/APIController";
    public const string ParteDeLaPeticion = "reqxml";

    public const string Prefijo = "orbit-";
    public const int MaximoDelNombre = 50;
    /// <summary>
    /// Number of hex characters of a fingerprint that go into a certificate name.
    /// </summary>
    private const int LargoDeLaHuella = 8;

    // Trunca CORTANDO CADA CARÁCTER, no rebanando la cadena: lo que no es legal se cambia por '-'.
    private static bool EsLegal(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '@' or '_';
    
    /// <summary>
    /// The budget is 50 - 6 ("orbit-") - 1 (dash) - 8 (hash) = 35 characters of the readable part,
    /// so the name is at most 50 long; for "mi sitio" the result is "orbit-mi-sitio-" plus 8
    /// lowercase hex characters, and an empty name gives "orbit--" plus the hash.
    /// </summary>
    public static string NombreDelCertificado(string nombreDelSitio)
    {
        // The hash covers the whole site name, including characters cut off below, so two names
        // that share their first 35 characters still end with different fingerprints unless the
        // hashes collide.
        var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nombreDelSitio)))[..LargoDeLaHuella].ToLowerInvariant();
        var presupuesto = MaximoDelNombre - Prefijo.Length - 1 - LargoDeLaHuella;
        var legible = new StringBuilder(presupuesto);
        foreach (var c in nombreDelSitio)
        {
            // Characters are counted as UTF-16 units, and each non-ASCII letter becomes one '-'.
            if (legible.Length == presupuesto) break;
            legible.Append(EsLegal(c) ? c : '-');
        }
        return $"{Prefijo}{legible}-{huella}";
    }

    public static string NombreDelArchivo(string nombreDelCertificado) =>
        nombreDelCertificado + ".p12";

    /// <summary>
    /// With an 8-character fingerprint the budget is 50 - 6 - 4 - 1 - 8 = 31. A shorter fingerprint
    /// raises the budget by the same amount, so the name still stays within 50. An empty
    /// fingerprint leaves the name ending in "-".
    /// </summary>
    public static string NombreDelCertificadoDeLaRegla(string regla, string huellaSha256)
    {
        var huella = (huellaSha256.Length >= LargoDeLaHuella ? huellaSha256[..LargoDeLaHuella] : huellaSha256).ToLowerInvariant();
        var presupuesto = MaximoDelNombre - Prefijo.Length
                          - "waf-".Length - 1 - huella.Length;
        var legible = new StringBuilder(presupuesto);
        foreach (var c in regla)
        {
            if (legible.Length == presupuesto) break;
            legible.Append(EsLegal(c) ? c : '-');
        }
        // La huella va SIEMPRE y «waf-»: la llave es (regla, huella).
        return $"{Prefijo}waf-{legible}-{huella}";
    }
    
    public static string LeerReglas(SophosCredencial credencial) =>
        new XElement("Request", Login(credencial), new XElement("Get", new XElement("FirewallRule"))).ToString();

    /// <summary>
    /// An unparseable reply gives an empty list, and rules with no Name or an empty Name are
    /// dropped. The whole rule element is kept unformatted as text so ApuntarLaRegla can parse it
    /// again and send back every field.
    /// </summary>
    public static IReadOnlyList<SophosRegla> ReglasDe(string xml)
    {
        XElement root;
        try { root = XElement.Parse(xml ?? string.Empty); } catch (XmlException) { return []; }

        var reglas = root.Elements("FirewallRule")
            .Select(r => (r, nombre: r.Element("Name")?.Value))
            .Where(b => !string.IsNullOrEmpty(b.nombre))
            .Select(b => (regla: b, web: b.r.Element("HTTPBasedPolicy")));
           
        return reglas.Select(b =>
        {
            var (nombre, texto) = (b.regla.nombre!, b.regla.r.ToString(SaveOptions.DisableFormatting));
            var tipoHttp = string.Equals(b.regla.r.Element("PolicyType")?.Value, "HTTPBased", StringComparison.OrdinalIgnoreCase);
            var https = string.Equals(b.web?.Element("HTTPS")?.Value, "Enable", StringComparison.OrdinalIgnoreCase);
            var cert = b.web?.Element("Certificate")?.Value is { Length: > 0 } c ? c : null;
            // The port is kept only when it parses as an integer from 1 to 65535; anything else,
            // including a missing HTTPBasedPolicy, gives null.
            int? puerto = int.TryParse(b.web?.Element("ListenPort")?.Value, out var p) && p is > 0 and <= 65535 ? p : null;

            // A missing Domains element gives an empty list; each domain is trimmed, and blank
            // ones are dropped.
            var dominios = b.web?.Element("Domains")?.Elements("Domain")
                               .Select(d => d.Value.Trim()).Where(d => d.Length > 0).ToList() ?? [];

            return new SophosRegla(nombre, tipoHttp, https, cert, puerto, dominios, texto);
        }).ToList();
    }
    
    // Apunta la regla de servidor web al certificado; una regla sin HTTPBasedPolicy no se toca.
    public static string ApuntarLaRegla(SophosCredencial credencial, SophosRegla regla, string certificado)
    {
        // The transactionid attribute that came with the Get reply is removed before the rule goes
        // into the Set.
        var reglaProps = XElement.Parse(regla.Xml);
        reglaProps.Attribute("transactionid")?.Remove();

        // A rule without HTTPBasedPolicy throws before any request is built, so nothing is sent
        // for it.
        var web = reglaProps.Element("HTTPBasedPolicy")
                  ?? throw new TargetOperationFailedException("sophos-rule-not-waf",
                      $"La regla '{regla.Nombre}' no es de servidor web. No se tocó nada.");
        var certificadoActual = web.Element("Certificate");
        // An existing Certificate element gets its value replaced; otherwise one is appended. All
        // other children of the rule go back unchanged.
        if (certificadoActual is not null) certificadoActual.Value = certificado; else web.Add(new XElement("Certificate", certificado));

        return new XElement("Request", Login(credencial),
            new XElement("Set", new XAttribute("operation", "update"), reglaProps)).ToString();
    }
    
    // Set sobrescribe el grupo entero: se devuelve tal y como se leyó, sin `transactionid`.
    public static string LeerGrupos(SophosCredencial credencial) =>
        new XElement("Request", Login(credencial), new XElement("Get", new XElement("FirewallRuleGroup"))).ToString();

    /// <summary>
    /// Matching against the SecurityPolicy entries is ordinal and exact. Groups without a Name are
    /// left out, and an unparseable reply gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> GruposConLaRegla(string xml, string regla) =>
        Grupos(xml).Where(g => Tiene(g, regla)).Select(g => g.Element("Name")?.Value)
            .OfType<string>().ToList();

    /// <summary>
    /// Only groups named in nombres that do not already list the rule are returned, so a second
    /// call after a successful write returns none. Each one is a deep copy without transactionid
    /// and with the rule appended, and the list element is created if missing. The parsed originals
    /// are not modified.
    /// </summary>
    public static IReadOnlyList<XElement> GruposALosQueLesFaltaLaRegla(
        string xml, string regla, IReadOnlyList<string> nombres)
    {
        var devueltos = new List<XElement>();
        foreach (var g in Grupos(xml))
            if (nombres.Contains(g.Element("Name")?.Value, StringComparer.Ordinal) && !Tiene(g, regla))
            {
                var copia = new XElement(g);
                copia.Attribute("transactionid")?.Remove();
                var lista = copia.Element("SecurityPolicyList");
                if (lista is null) copia.Add(lista = new XElement("SecurityPolicyList"));
                lista.Add(new XElement("SecurityPolicy", regla));
                devueltos.Add(copia);
            }
        return devueltos;
    }

    private static IReadOnlyList<XElement> Grupos(string xml)
    {
        try { return XElement.Parse(xml ?? string.Empty).Elements("FirewallRuleGroup").ToList(); }
        catch (XmlException) { return []; }
    }

    /// <summary>
    /// A group with no SecurityPolicyList yields null from the chain, and `is true` turns that into
    /// false.
    /// </summary>
    private static bool Tiene(XElement grupo, string regla) =>
        grupo.Element("SecurityPolicyList")?.Elements("SecurityPolicy")
            .Any(p => string.Equals(p.Value, regla, StringComparison.Ordinal)) is true;

    // Es el mismo Set del grupo: revertir una regla es volver a mandar el grupo sin ella.
    public static string DevolverElGrupo(SophosCredencial credencial, XElement grupo)
    {
        // The copy keeps the caller's element, and its transactionid, untouched.
        var aLaVuelta = new XElement(grupo);
        aLaVuelta.Attribute("transactionid")?.Remove();
        return new XElement("Request", Login(credencial),
            new XElement("Set", new XAttribute("operation", "update"), aLaVuelta)).ToString();
    }

    // El certificado, filtrado por nombre.
    public static string ExisteElCertificado(SophosCredencial credencial, string nombre) =>
        new XElement("Request", Login(credencial),
            new XElement("Get", new XElement("Certificate",
                new XElement("Filter", new XElement("key", new XAttribute("name", "Name"), new XAttribute("criteria", "="), nombre))))).ToString();

    /// <summary>
    /// True only when a Certificate directly under the root has exactly this Name, compared
    /// ordinally. An unparseable reply counts as absent.
    /// </summary>
    public static bool CertificadoEn(string xml, string nombre)
    {
        try { return XElement.Parse(xml ?? string.Empty).Elements("Certificate")
            .Any(c => string.Equals(c.Element("Name")?.Value, nombre, StringComparison.Ordinal)); }
        catch (XmlException) { return false; }
    }

    private static XElement Login(SophosCredencial c) =>
        new("Login", new XElement("Username", c.Usuario), new XElement("Password", c.Contrasena));

    /// <summary>
    /// The request names the file as the certificate name plus ".p12" and carries the password of
    /// the PKCS#12 envelope. The file's bytes are not part of this XML.
    /// </summary>
    public static string SubirCertificado(SophosCredencial credencial, string nombre, string contrasenaDelSobre) =>
        new XElement("Request", Login(credencial),
            new XElement("Set", new XElement("Certificate",
                new XElement("Name", nombre),
                new XElement("Action", "UploadCertificate"),
                new XElement("CertificateFormat", "pkcs12"),
                new XElement("CertificateFile", NombreDelArchivo(nombre)),
                new XElement("Password", contrasenaDelSobre)))).ToString();

    public static string LeerAjustesDelPortal(SophosCredencial credencial) =>
        new XElement("Request", Login(credencial), new XElement("Get", new XElement("AdminSettings"))).ToString();

    /// <summary>
    /// The three ports go back exactly as AjustesDe read them, and only the certificate changes.
    /// The redirect mode and custom hostname are added only when they are not blank, so a null from
    /// AjustesDe omits them.
    /// </summary>
    public static string ApuntarElPortal(SophosCredencial credencial, SophosAjustesDelPortal ajustes, string nombreDelCertificado)
    {
        var settings = new XElement("WebAdminSettings",
            new XElement("HTTPSport", ajustes.PuertoDeAdmin),
            new XElement("UserPortalHTTPSPort", ajustes.PuertoDelPortalDeUsuario),
            new XElement("VPNPortalHTTPSPort", ajustes.PuertoDelPortalVpn),
            new XElement("Certificate", nombreDelCertificado));
        if (!string.IsNullOrWhiteSpace(ajustes.ModoDeRedireccion))
            settings.Add(new XElement("PortalRedirectMode", ajustes.ModoDeRedireccion));
        if (!string.IsNullOrWhiteSpace(ajustes.HostnamePersonalizado))
            settings.Add(new XElement("PortalCustomHostname", ajustes.HostnamePersonalizado));
        return new XElement("Request", Login(credencial),
            new XElement("Set", new XAttribute("operation", "update"), new XElement("AdminSettings", settings))).ToString();
    }

    public static SophosAjustesDelPortal AjustesDe(string xml)
    {
        XElement root;
        try { root = XElement.Parse(xml ?? string.Empty); } catch (XmlException e) { throw NoSeLeyeron(e); }
        // When AdminSettings or WebAdminSettings is missing, an empty element stands in for it, so
        // Obligatorio throws on "HTTPSport" first instead of a null reference.
        var web = root.Element("AdminSettings")?.Element("WebAdminSettings") ?? new XElement("WebAdminSettings");
        // Los tres puertos y el certificado son obligatorios: inventar alguno y reescribirlo cambiaría un puerto real.
        string Obligatorio(string campo)
        {
            var v = web.Element(campo)?.Value;
            return v is { Length: > 0 } x ? x : throw NoSeLeyeron(campo: campo);
        }
        var puertoDeAdmin = Obligatorio("HTTPSport");
        var puertoDelPortalDeUsuario = Obligatorio("UserPortalHTTPSPort");
        var puertoDelPortalVpn = Obligatorio("VPNPortalHTTPSPort");
        var certificado = Obligatorio("Certificate");
        // Empty optional values become null, which ApuntarElPortal then leaves out of the request.
        var modoDeRedireccion = web.Element("PortalRedirectMode")?.Value is { Length: > 0 } m ? m : null;
        var hostnamePersonalizado = web.Element("PortalCustomHostname")?.Value is { Length: > 0 } h ? h : null;
        return new SophosAjustesDelPortal(
            puertoDeAdmin, puertoDelPortalDeUsuario, puertoDelPortalVpn, certificado,
            modoDeRedireccion, hostnamePersonalizado);
    }

    /// <summary>
    /// When a field is given, its name is added in parentheses to the message, for example "(falta
    /// 'HTTPSport')". A parse failure passes the XmlException as the inner exception.
    /// </summary>
    private static TargetOperationFailedException NoSeLeyeron(Exception? inner = null, string? campo = null) =>
        new("sophos-portal-settings-unreadable",
            $"No se pudieron leer los ajustes del portal del firewall{(campo is null ? string.Empty : $" (falta '{campo}')")}. " +
            "No se escribe nada: apuntar el portal al certificado exige devolverle al aparato los puertos que ya tenía, y suponerlos se los cambiaría.",
            inner);

    // Cualquier <Status> con un código distinto de 200 es un fallo.
    public static string? MotivoDeFallo(string xml)
    {
        XElement root;
        try { root = XElement.Parse(xml ?? string.Empty); }
        catch (XmlException) { return "el firewall contestó algo que no es XML."; }
        // Status elements are searched at any depth. The first one whose code is not "200",
        // including one with no code, is returned as "code: text". Null means every Status was
        // 200.
        var estados = root.Descendants("Status").ToArray();
        if (estados.Length == 0) return "el firewall contestó sin ningún <Status> que leer.";
        foreach (var e in estados)
        {
            var code = e.Attribute("code")?.Value;
            if (code != "200") return $"{code ?? "(sin código)"}: {e.Value}";
        }
        return null;
    }

    // Una respuesta que no es XML no se lee como negativa.
    public static bool EsUnaNegativa(string xml)
    {
        XElement root;
        try { root = XElement.Parse(xml ?? string.Empty); }
        catch (XmlException) { return false; }
        // Here a Status without a code attribute is not counted as a refusal. The login check runs
        // only when no Status refuses. A reply with neither a refusing Status nor a Login element
        // is not a refusal.
        if (root.Descendants("Status").Any(e => e.Attribute("code")?.Value is { } c && c != "200")) return true;
        // El `code` del Status solo declara cómo fue la consulta; si el firewall autenticó el usuario lo dice Login/status.
        var login = root.Element("Login")?.Element("status")?.Value.Trim();
        if (login is not null)
            return !string.Equals(login, "Authentication Successful", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    // Para la de solo lectura: el Status en 200, el login autenticado y el elemento pedido presente.
    public static string? MotivoDeFalloDeLaLectura(string xml, string elemento)
    {
        XElement root;
        try { root = XElement.Parse(xml ?? string.Empty); }
        catch (XmlException) { return "el firewall contestó algo que no es XML."; }
        // Unlike EsUnaNegativa, a Status with no code attribute counts as a failure here.
        var estado = root.Descendants("Status").FirstOrDefault(
            e => e.Attribute("code")?.Value != "200");
        if (estado is not null)
            return $"{estado.Attribute("code")?.Value ?? "(sin código)"}: {estado.Value}";
        var login = root.Element("Login")?.Element("status")?.Value.Trim();
        // A missing Login status fails too, reported as "(sin respuesta del login)".
        if (!string.Equals(login, "Authentication Successful", StringComparison.OrdinalIgnoreCase))
            return $"el login no autenticó: {login ?? "(sin respuesta del login)"}";
        // The requested element must be a direct child of the root, for example AdminSettings for
        // the portal read.
        return root.Element(elemento) is not null ? null : $"el firewall no contestó <{elemento}>.";
    }
}
