namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// Lo mínimo que el complemento de la CA necesita para que el agente publique el archivo de
/// comprobación por HTTP o HTTPS y espere a que el servidor lo pueda leer (igual que
/// <see cref="TxtDeLaOrden"/> hace por DNS).
/// </summary>
public sealed record ArchivoDeLaOrden(
    string ApproverUrl,                    // http|https — de dónde será pedido el archivo
    string Nombre,                         // nombre del archivo
    string Valor)                          // el valor que tiene que devolver el GET
{
    /// <summary>
    /// URL(s) de comprobación adicionales, cada una con su propia consulta y su propio resultado.
    /// Cada una es una URL http|https completa —no se le añade <see cref="Nombre"/>, que define a
    /// <see cref="ApproverUrl"/>—.
    /// </summary>
    public IReadOnlyList<string> UrlsDeVerificacion { get; init; } = Array.Empty<string>();

    /// <summary>
    /// El resultado de cada consulta, en el orden en el que se han hecho.
    /// </summary>
    public List<ComprobacionDelTxt> Comprobaciones { get; } = new();

    /// <summary>
    /// El último rechazo: el mensaje de la CA y la URL que se tenía que consultar.
    /// </summary>
    public string? UltimoRechazo { get; set; }

    /// <summary>
    /// El código con el que la CA lo ha rechazado, guardado junto a <see cref="UltimoRechazo"/>.
    /// </summary>
    public string? UltimoCodigo { get; set; }
}
