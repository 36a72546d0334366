namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// La parte de la identidad que <b>solo</b> importa cuando casa con una CA concreta: nivel de
/// validación, perfil, CSR, zona DNS del cliente, producto y reto.
/// </summary>
public sealed record CaIssuanceContext(
    string? ValidationLevel = null,
    string? CaProfileReference = null,
    string? AcmeProfile = null,
    byte[]? CsrDer = null,
    string? ZonaDnsDelCliente = null,
    string? CaProductCode = null,
    string? Reto = null);
