using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// El cierre de una orden ante la autoridad: si quedó terminada y con qué certificado.
/// </summary>
public sealed record OrdenDeLaAutoridad(bool Terminada, IssuedCertificate Certificado);
