namespace Agent.Installers.FortiWeb;

/// <summary>
/// Lo que el descubridor le lee a un FortiWeb: la versión, las policies de servidor y los miembros de una tabla SNI.
/// </summary>
public interface IFortiWebClient
{
    /// <summary>La versión del firmware tal como la da el aparato, o null si no la da.</summary>
    Task<string?> GetVersionAsync(FortiWebConnection conn, CancellationToken ct);

    Task<IReadOnlyList<FortiWebPolicy>> ListPoliciesAsync(FortiWebConnection conn, CancellationToken ct);

    /// <summary>Las entradas de la tabla SNI <paramref name="tablaSni"/>.</summary>
    Task<IReadOnlyList<FortiWebEntradaSni>> ListSniAsync(FortiWebConnection conn, string tablaSni, CancellationToken ct);
}
