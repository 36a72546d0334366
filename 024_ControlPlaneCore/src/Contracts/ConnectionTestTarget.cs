namespace ControlPlane.Core.Contracts;

/// <summary>
/// A qué apunta una prueba de conexión: un nodo aislado —solo le basta su
/// propietario, que es el agente del nodo— o un sitio entero, que es
/// atendido como una prueba <i>del sitio</i>, entre dos nodos que tienen que
/// acordarse el uno del otro.
///
/// Lo que distingue el caso del sitio es el nombre: para un nodo, el IP
/// colgado del host; para el sitio, el nombre bajo el que responde —aquel
/// del que el TLS extrae la CN y contra el que hace el SNI— y el puerto que
/// ese nombre destina, que puede ser el particular de la instancia
/// (<c>api_ports_json</c>, <c>vip_base_api_port + slot</c>) y a veces
/// no es el del servicio: donde hay VIPs reescribe el de la página.
/// </summary>
public sealed record ConnectionTestTarget(string SiteName, string Hostname, int Port)
{
    /// <summary>
    /// El nodo todavía no tiene a qué llamarse: eligió sitio y aún no recibió
    /// IP. No se puede sondear —se le pediría la clave del cuarto agente a un
    /// host que nadie dejó identificado—, y el llamador lo dice antes de
    /// sondear.
    /// </summary>
    public bool SinSitio => string.IsNullOrWhiteSpace(Hostname);

    /// <summary>
    /// La postura efectiva del sitio.
    ///
    /// Viene resuelta —<c>SiteDeployOptionsResolver</c>— y no el JSON crudo:
    /// el estudio del sitio, el que exige presentar la credencial que da la
    /// firma, mira el listener Balancer al que el sitio es servido, y ese es
    /// el que lleva la moneda máquina de la tentativa URI-local — el del
    /// propio proveedor y el del designado, que en los dos despliegues más
    /// comunes no son el mismo. Leer solo el JSON del sitio abría el estudio
    /// por un listener que jamás se levanta.
    /// </summary>
    public ControlPlane.Core.Contracts.Models.SiteDeployOptions? Site { get; init; }
}
