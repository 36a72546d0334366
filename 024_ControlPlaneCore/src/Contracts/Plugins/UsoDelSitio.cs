namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Devolución de la inscripción de un sitio-uso al enlazar: en qué <b>plataforma</b> quedó
/// publicado (<c>'iis'</c> / <c>'caddy'</c> — resolucíón de la llave de
/// <see cref="IPlataformaSitio"/>, respaldada además por la columna
/// <c>binding_implementations.platform</c>) y bajo qué <b>lugar</b> del host
/// (<c>'iis:sitio=Default Web Site'</c> / <c>'caddy:bloque=&lt;dominio&gt;'</c>). Con ambos campos
/// cada sitio-uso es una fila del inventario de TLS y el cifrado opera por idempotencia (la fila ya
/// está; ir a «registrar el uso del certificado» solo rellena la llave y marca el origen).
/// </summary>
/// <param name="Plataforma">Plataforma de publicación: <c>'iis'</c> o <c>'caddy'</c>
/// (cf. resolucíón de la llave de <see cref="IPlataformaSitio"/> y columna
/// <c>binding_implementations.platform</c>).</param>
/// <param name="Lugar">Lugar resuelto en esa plataforma: <c>'iis:sitio=Default Web Site'</c> o
/// <c>'caddy:bloque=&lt;dominio&gt;'</c>.</param>
public sealed record UsoDelSitio(string Plataforma, string Lugar);
