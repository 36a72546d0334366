namespace Agent.Installers.VMware;

/// <summary>Abre la sesión SSH del appliance y lee la huella que sirve el endpoint (<see cref="VCenterOpsFactory"/>).</summary>
public interface IVCenterOpsFactory
{
    Task<IVCenterOps> AbrirAsync(VCenterConnection conexion, CancellationToken ct);

    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
