namespace Agent.Installers.Zimbra;

/// <summary>Abre la sesión del servidor de Zimbra y lee la huella que sirve por HTTPS (<see cref="ZimbraOpsFactory"/>).</summary>
public interface IZimbraOpsFactory
{
    Task<IZimbraOps> AbrirAsync(ZimbraConexion conexion, CancellationToken ct);

    Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct);
}
