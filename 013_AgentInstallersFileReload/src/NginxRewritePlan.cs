using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>Un bloque server y los gestos TLS de su propio cuerpo tal como están hoy.</summary>
public sealed record NginxServerRewrite(NginxServerBlock Bloque, NginxTlsDirectives Actual);

/// <summary>
/// Plan de reescritura de los bloques server: qué bloques hay que reescribir y, con lo que no se
/// puede, por qué no.
/// </summary>
/// <param name="ToRewrite">Los bloques a reescribir.</param>
/// <param name="CoveredNamesWithoutTls">Los nombres servidos sin un listen TLS propio.</param>
/// <param name="RefusalReason">
/// Por qué no hay nada que reescribir cuando hay bloques pero ninguno se puede reescribir;
/// <c>null</c> en otro caso.
/// </param>
/// <param name="Adoptables">Los sitios que se pueden adoptar.</param>
public sealed record NginxRewritePlan(
    IReadOnlyList<NginxServerRewrite> ToRewrite,
    IReadOnlyList<string> CoveredNamesWithoutTls,
    string? RefusalReason,
    IReadOnlyList<SitioAdoptable> Adoptables);
