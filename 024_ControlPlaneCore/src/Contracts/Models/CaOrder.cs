namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// La orden de firma de una Autoridad de Certificación: su referencia, los nombres DNS y, cuando los
/// hay, el contexto de emisión y los desafíos por DNS o por HTTP/HTTPS.
/// </summary>
public sealed record CaOrder(
    string OrderRef,                       // id. de orden de la CA
    IReadOnlyList<string> DnsNames,        // servidores; el primero, el común
    CaIssuanceContext? Context = null,     // nivel, perfil, etiqueta de la CA, CSR, zona DNS, cliente
    TxtDeLaOrden? Txt = null,              // el desafío DNS: una entrada TXT por dominio
    ArchivoDeLaOrden? Archivo = null);     // el desafío HTTP/HTTPS
