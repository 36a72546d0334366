using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Plesk;

// No hay SDK oficial de Plesk para .NET: se habla con la XML-API directo. Por eso esto es XML a
// mano y no un cliente — un paquete tiene forma conocida (packet, con un filter y el dataset
// bajo get), y que sea código y no configuración es justo lo que deja probarlo sin una Plesk.
public static class PleskXml
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const long MaxResponseBytes = 8 * 1024 * 1024;

    // errcode 1006: la credencial sí vale, pero no puede tocar la suscripción.
    private const int SinPermiso = 1006;

    // 1013: "el certificado/dominio no existe" — el fallo normal de un remove o un get
    // cuando no hay nada que borrar, no un error del agente.
    public const int NoExiste = 1013;

    // XmlWriter, no un string concatenado: una suscripción o un certificado con un carácter raro
    // escaparía mal y rompería el paquete.
    public static byte[] Paquete(XElement operador)
    {
        using var memoria = new MemoryStream();
        // Writes UTF-8 without a byte-order mark, so the packet's first bytes are the XML
        // declaration itself.
        var ajustes = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
        // The writer lives in its own block so it is disposed, and its buffered output flushed
        // into memoria, before ToArray reads the stream; otherwise the packet could come out cut
        // short.
        using (var writer = XmlWriter.Create(memoria, ajustes))
        {
            // Every operator goes under a single packet root, so one call sends exactly one
            // operator.
            new XDocument(new XElement("packet", operador)).Save(writer);
        }

        return memoria.ToArray();
    }

    public static XElement Filtro(string clave, string valor) =>
        new("filter", new XElement(clave, valor));

    // Un <value> por valor: así se piden varios dominios de un saque y el <result> vuelve una vez
    // por cada uno. Es lo que evita preguntar suscripción a suscripción.
    public static XElement Filtro(string clave, IEnumerable<string> valores) =>
        new("filter", valores.Select(v => new XElement(clave, v)));

    public static XElement FiltroVacio() => new("filter");

    public static XElement WebspaceGet(XElement filtro, params string[] datasets) =>
        Get("webspace", filtro, datasets);

    public static XElement SiteGet(XElement filtro, params string[] datasets) =>
        Get("site", filtro, datasets);

    /// <summary>
    /// Datasets appear in argument order; with none given, the dataset element goes out empty.
    /// </summary>
    private static XElement Get(string operador, XElement filtro, string[] datasets) =>
        new(operador,
            new XElement("get", filtro, new XElement("dataset", datasets.Select(d => new XElement(d)))));

    public static XElement CertificateGetPool(string suscripcion) =>
        new("certificate",
            new XElement("get-pool",
                new XElement("filter", new XElement("domain-name", suscripcion))));

    // vendor-id, pass-phrase y key-protect no van en el paquete.
    public static XElement CertificateInstall(
        string suscripcion, string nombre, string certPem, string keyPem, string caPem) =>
        new("certificate",
            new XElement("install",
                new XElement("name", nombre),
                new XElement("webspace", suscripcion),
                new XElement("content",
                    new XElement("csr", string.Empty),
                    new XElement("pvt", keyPem),
                    new XElement("cert", certPem),
                    string.IsNullOrWhiteSpace(caPem) ? null : new XElement("ca", caPem))));

    public static XElement CertificateRemove(string suscripcion, string nombre) =>
        new("certificate",
            new XElement("remove",
                new XElement("filter", new XElement("name", nombre)),
                new XElement("webspace", suscripcion)));

    public static XElement HostingSet(PleskHosting lugar, string nombre) =>
        new(lugar.EsSuscripcion ? "webspace" : "site",
            new XElement("set",
                Filtro("name", lugar.Dominio),
                new XElement("values",
                    new XElement("hosting",
                        new XElement("vrt_hst",
                            new XElement("property",
                                new XElement("name", "certificate_name"),
                                new XElement("value", nombre)))))));

    public static XElement ServerGetStat() =>
        new("server", new XElement("get", new XElement("stat")));

    // ProhibitDtd y manos fuera del resolver: el XML viene de un servidor sobre el que este
    // agente no pinta nada, así que una entidad referenciada externa es exactamente el tipo
    // de cosa contra la que estas cabeceras existen.
    public static XDocument Leer(byte[] cuerpo)
    {
        var ajustes = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 0,
            IgnoreProcessingInstructions = true,
            IgnoreComments = true
        };

        try
        {
            // The reply buffer is wrapped read-only, so parsing cannot write into the caller's
            // bytes.
            using var lector = XmlReader.Create(new MemoryStream(cuerpo, writable: false), ajustes);
            return XDocument.Load(lector);
        }
        catch (XmlException)
        {
            // A prohibited DTD surfaces as an XmlException, so it ends up in this same failure.
            throw new TargetOperationFailedException(
                "plesk-api-error", "La respuesta de Plesk no es un XML que se pueda leer (o trae una DTD).");
        }
    }

    public static void ExigirSistema(XDocument respuesta)
    {
        XElement? sistema = respuesta.Root?.Element("system");
        // Only a packet-level error is caught here; a missing system element passes, and each
        // operation's result still has to be checked.
        if (sistema is not null && Texto(sistema.Element("status")) == "error")
        {
            // Nada se ha tocado todavía, así que esto no es un target-cert-uncertain.
            throw Fallo(Codigo(sistema), "el paquete", esLaSubida: false);
        }
    }

    // Por operador: Plesk parte la respuesta por operador y un error lo cuenta dentro del
    // mismo operador, así que cada <result> se mira bajo el operador y la operación pedidos.
    public static IReadOnlyList<XElement> Resultados(XDocument respuesta, string operador, string operacion) =>
        [.. (respuesta.Root?.Elements(operador).Elements(operacion).Elements("result") ?? [])];

    public static bool EsOk(XElement resultado) => Texto(resultado.Element("status")) == "ok";

    /// <summary>
    /// NumberStyles.None accepts digits only: "1013" gives 1013, while "-5", "1,013" or a missing
    /// errcode give null.
    /// </summary>
    public static int? Codigo(XElement elemento) =>
        int.TryParse(Texto(elemento.Element("errcode")), NumberStyles.None, CultureInfo.InvariantCulture, out int codigo)
            ? codigo
            : (int?)null;

    // El código y el paso van en el mensaje a propósito: sin ellos el operador no sabría
    // qué tocar.
    public static TargetOperationFailedException Fallo(int? codigo, string paso, bool esLaSubida)
    {
        string detalle = $"Plesk contestó {paso} con el error "
            + (codigo is null ? "sin código" : codigo.Value.ToString(CultureInfo.InvariantCulture)) + ".";

        // Credential codes are checked first, so a rejected login during the upload reports
        // credentials rather than plesk-cert-rejected.
        if (codigo is not null && CredencialRechazada.Contains(codigo.Value))
        {
            return new TargetOperationFailedException("plesk-credentials-rejected", detalle);
        }

        if (codigo == SinPermiso)
        {
            return new TargetOperationFailedException("plesk-permission-denied", detalle);
        }

        // Fallo has no case for NoExiste, so 1013 ends up as plesk-api-error or
        // plesk-cert-rejected; callers that tolerate a missing certificate must test the code
        // before calling this.
        return esLaSubida
            ? new TargetOperationFailedException("plesk-cert-rejected", detalle)
            : new TargetOperationFailedException("plesk-api-error", detalle);
    }

    /// <summary>
    /// An element that is missing, empty or only whitespace comes back as null, so a missing status
    /// never equals "ok" or "error".
    /// </summary>
    public static string? Texto(XElement? elemento)
    {
        string? texto = elemento?.Value.Trim();
        return string.IsNullOrEmpty(texto) ? null : texto;
    }

    private static readonly int[] CredencialRechazada = [1001, 1010, 1011, 1012, 1029, 11003];
}

public interface IPleskClient
{
    Task<IReadOnlyList<string>> ListSubscriptionsAsync(PleskConnection connection, CancellationToken ct);

    // La suscripción del dominio y el host al que se asigna.
    Task<PleskHosting> GetHostingAsync(PleskConnection connection, string dominio, CancellationToken ct);

    Task<IReadOnlyList<PleskHosting>> ListHostingsAsync(PleskConnection connection, CancellationToken ct);

    Task<IReadOnlyList<string>> ListCertificatesAsync(PleskConnection connection, string suscripcion, CancellationToken ct);

    Task InstallCertificateAsync(
        PleskConnection connection, string suscripcion, string nombre,
        string certPem, string keyPem, string? caPem, CancellationToken ct);

    Task AssignCertificateAsync(
        PleskConnection connection, PleskHosting lugar, string nombre, CancellationToken ct);

    Task<IReadOnlyList<string>> CertificatesInUseAsync(
        PleskConnection connection, string suscripcion, CancellationToken ct);

    // No falla con que no haya certificado que borrar.
    Task RemoveCertificateAsync(
        PleskConnection connection, string suscripcion, string nombre, CancellationToken ct);

    // La versión de Plesk viva. Sale del server-stat, así que no es un dataset nuevo sino
    // leer otro elemento de un paquete que ya se hacía.
    Task<string> GetVersionAsync(PleskConnection connection, CancellationToken ct);

    Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
