namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// El número de referencia de un certificado emitido por una Autoridad de Certificación y con qué se
/// solicitó: el freno y el dominio que avalaba la firma.<br/>
/// No es «el id de orden» a secas: esos números viajan aparte, en <see cref="CaOrder"/>.
/// </summary>
/// <param name="Freno">el freno del producto de la CA, con su emisor delante</param>
public sealed record IdentidadEnLaAutoridad(
    string Freno,
    string Dominio,                          // el common name — el dominio validado, no el fetch.host
    DateTime? DominioVenceUtc);
