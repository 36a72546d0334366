/*
 * Declares, per plugin, the target types and the site or connection fields each one reads, and
 * looks them up by type code. The `Plugins` list is built once from three helpers. `Tipo` pairs a
 * code with its config fields and no credential fields. `DelSitio` builds a per-site text or
 * select field, and `Recarga` builds the reload-command field with its default. `FindTargetType`
 * finds the manifest and type for a code, and `DefaultValueOf` reads one field's default through
 * it.
 */
namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Los manifiestos de los plugins: por tipo de destino, los campos que el código lee de la ubicación del
/// sitio o de la conexión, y los valores por omisión que compara. Un tipo que no está aquí no declara
/// nada: sin ubicación del sitio y sin campos.
/// </summary>
public static partial class PluginManifestCatalog
{
    /// <summary>Cómo se nombra un servicio de Windows (<c>Restart-Service -Name</c>): sin comodines ni espacios.</summary>
    public static readonly FormaDelValor ServicioDeWindows = new(
        "^[A-Za-z0-9][A-Za-z0-9_.-]{0,255}$",
        "el nombre del servicio (Get-Service), p. ej. Apache2.4: letras, dígitos, _ . y -, empezando por letra o dígito");

    /// <summary>
    /// Shared by Apache, Nginx, HAProxy and Tomcat. `EnElSitioOClave` lets a site name its own
    /// container while the connection's value covers the rest, and the value must match
    /// `ContenedorDocker.Forma`.
    /// </summary>
    private static readonly FieldSpec Contenedor = DelSitio(ContenedorDocker.Campo, "Contenedor de Docker",
        "El contenedor donde corre el producto, si corre en Docker. Vale para todos los sitios salvo que el sitio diga otro.",
        donde: CampoDelSitio.EnElSitioOClave, forma: ContenedorDocker.Forma);

    /// <summary>
    /// Each `new([...])` is one `PluginManifest`, so Apache, Nginx and HAProxy share one plugin and
    /// its chain flags, left at their false defaults. Only Apache and Tomcat declare a
    /// reload-command default. The FortiGate `vip` field shows only while `consumer` is `Vip`. The
    /// iis type locates the endpoint by its `iisSite` field.
    /// </summary>
    private static readonly IReadOnlyList<PluginManifest> Plugins =
    [
        new([
            Tipo("Apache", Contenedor, Recarga("apachectl -k graceful")),
            Tipo("Nginx", Contenedor),
            Tipo("HAProxy", Contenedor),
        ]),
        new([Tipo("Tomcat", Contenedor, Recarga("systemctl restart tomcat10"))]),
        new([Tipo("iis", DelSitio("iisSite", "Sitio de IIS",
            "El sitio de IIS cuyo binding HTTPS recibe el certificado. Vacío: el del nombre del sitio.",
            donde: CampoDelSitio.EnElSitioOClave)) with { ElSitioDelEndpointEs = "iisSite" }]),
        new([Tipo("FortiGate",
            DelSitio("consumer", "Servicio", "Qué servicio del FortiGate sirve el certificado.", requerido: true,
                opciones: [new("SslVpn", []), new("AdminGui", []), new("PortalCautivo", []), new("Vip", [])]),
            DelSitio("vip", "VIP", "El VIP (virtual server) con SSL offload que sirve el certificado.", requerido: true,
                visible: new FieldVisibility("consumer", "Vip")))]),
        new([Tipo("FortiWeb",
            DelSitio("policy", "Política", "La política HTTPS del FortiWeb que sirve el sitio.", requerido: true),
            DelSitio("sniDomain", "Dominio SNI", "La entrada de la tabla SNI de la política, si el sitio va por SNI."))]),
        new([Tipo("Sophos",
            DelSitio("wafRule", "Regla WAF", "La regla del WAF (HTTPS) cuya identidad es el certificado.", requerido: true))]),
        new([Tipo("Kubernetes",
            DelSitio("namespace", "Namespace", "El namespace del Ingress que publica el host.", requerido: true),
            DelSitio("secretName", "Secret TLS", "El Secret TLS que nombra el Ingress para el host."))]),
        new([Tipo("F5-BIGIP",
            DelSitio("virtualServer", "Virtual server", "El virtual server que sirve el sitio.", requerido: true),
            DelSitio("clientSslProfile", "Perfil client-ssl", "El perfil client-ssl colgado del virtual server.", requerido: true))]),
        new([Tipo("Plesk",
            DelSitio("pleskDomain", "Dominio de Plesk", "El dominio del panel al que se le asigna el certificado.", requerido: true))]),
        new([Tipo("CheckPoint",
            DelSitio("gatewayName", "Gateway", "El objeto del gateway en SmartConsole. Vacío: el de la conexión."),
            DelSitio("policyPackage", "Paquete de políticas", "El paquete que se instala en el gateway. Vacío: el de la conexión."))]),
    ];

    /// <summary>El tipo de destino con ese código (sin distinguir mayúsculas) y el plugin que lo declara.</summary>
    public static (PluginManifest Manifest, TargetTypeManifest Tipo)? FindTargetType(string code)
    {
        // Plugins are scanned in list order and the first case-insensitive match wins. `apache`
        // therefore finds the Apache type, and a null or unknown code falls through to null.
        foreach (var plugin in Plugins)
            foreach (var tipo in plugin.TargetTypes)
                if (string.Equals(tipo.Code, code, StringComparison.OrdinalIgnoreCase))
                    return (plugin, tipo);
        return null;
    }

    /// <summary>El valor por omisión de un campo del tipo. Pedir uno que el manifiesto no declara es un error.</summary>
    public static string DefaultValueOf(string targetType, string fieldKey)
    {
        var tipo = FindTargetType(targetType)?.Tipo;
        // `ConfigFields` are searched before `CredentialFields`, matching `Key` exactly and
        // case-sensitively. An unknown type leaves `campo` null.
        var campo = tipo?.ConfigFields.Concat(tipo.CredentialFields).FirstOrDefault(f => f.Key == fieldKey);
        // For example, (`Apache`, `reloadCommand`) gives `apachectl -k graceful`. (`Nginx`,
        // `reloadCommand`) throws, because Nginx declares no such field.
        return campo?.DefaultValue
            ?? throw new KeyNotFoundException($"El manifiesto de {targetType} no declara un valor por omisión para «{fieldKey}».");
    }

    /// <summary>
    /// Every type built here has an empty credential-field list, so `DefaultValueOf` finds only
    /// config fields.
    /// </summary>
    private static TargetTypeManifest Tipo(string codigo, params FieldSpec[] campos) => new(codigo, campos, []);

    /// <summary>
    /// The field's key is always `reloadCommand`, and only `porOmision` varies between types.
    /// </summary>
    private static FieldSpec Recarga(string porOmision) => new("reloadCommand", "Comando de recarga", FieldKind.Text, false,
        ["reloadCommand"], ["reloadCommand"], false, "El comando que hace que el producto lea el certificado nuevo.",
        DefaultValue: porOmision);

    /// <summary>
    /// The kind is `Select` exactly when options are given, and `Text` otherwise. The key `clave`
    /// fills both key lists.
    /// </summary>
    private static FieldSpec DelSitio(string clave, string rotulo, string ayuda, bool requerido = false,
        CampoDelSitio donde = CampoDelSitio.EnElSitio, IReadOnlyList<FieldOption>? opciones = null,
        FieldVisibility? visible = null, FormaDelValor? forma = null)
        => new(clave, rotulo, opciones is null ? FieldKind.Text : FieldKind.Select, requerido, [clave], [clave], false, ayuda,
            Options: opciones, VisibleWhen: visible, DelSitio: donde, Forma: forma);
}
