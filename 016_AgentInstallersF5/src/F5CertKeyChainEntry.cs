using System.Text.Json.Serialization;

namespace Agent.Installers.F5;

/// <summary>Un eslabón de la cadena: su nombre en el management API y su referencia.</summary>
public sealed record F5CertKeyChainEntry(string Name, F5CertKeyRef Ref);
