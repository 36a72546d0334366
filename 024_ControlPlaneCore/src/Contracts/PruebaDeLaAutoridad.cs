namespace ControlPlane.Core.Contracts;

/// <summary>
/// Lo que se verificó contra la autoridad: si se llegó a hablar con ella y la frase que el operador va a leer.
/// </summary>
public sealed record PruebaDeLaAutoridad(bool Ok, string Frase);
