namespace ControlPlane.Core.Contracts;

/// <summary>
/// Cómo se ejecuta lo que el plugin hace en el destino: en la máquina del agente, por SSH o por
/// WinRM (WS-Management).
/// </summary>
public enum ModoDeEjecucion
{
    Local,
    Ssh,
    WinRm,
}

/// <summary>
/// Los campos de una conexión guardada que dicen cómo se llega al servidor administrado. Los de WinRM
/// solo los traen los destinos que pueden correr en Windows.
/// </summary>
public interface IConexionRemotaDelDestino
{
    /// <summary><c>Local</c>, <c>Ssh</c> o <c>WsMan</c>; vacío: local sin host de administración, SSH con él.</summary>
    string? ExecutionMode { get; }
    string? ManagementHost { get; }
    string? ManagementPort { get; }
    string? SshUsername { get; }
    string? SshHostKeyFingerprint { get; }
    /// <summary><c>Sudo</c> para pedir elevación; cualquier otro valor, ninguna.</summary>
    string? PrivilegeMode { get; }
    string? SshPassword { get; }
    string? SshPrivateKeyPem { get; }
    string? SshPrivateKeyPassphrase { get; }
    string? WinRmUsername => null;
    string? WinRmPassword => null;
    string? WinRmCertificateThumbprint => null;
}

/// <summary>
/// Lo que sale de una <see cref="IConexionRemotaDelDestino"/>: el modo de ejecución y el endpoint SSH o
/// WS-Management con que se abre el canal.
/// </summary>
public static class ConexionRemotaDelDestino
{
    private const int PuertoSsh = 22;

    /// <summary>
    /// El modo declarado, sin distinguir mayúsculas (<c>WinRm</c> vale como <c>WsMan</c>). Sin modo
    /// declarado: local si no hay host de administración, SSH si lo hay. Sin conexión: local.
    /// </summary>
    public static ModoDeEjecucion ResolverModoDeEjecucion(IConexionRemotaDelDestino? conexion)
    {
        if (conexion is null) return ModoDeEjecucion.Local;
        var modo = conexion.ExecutionMode?.Trim();
        if (string.IsNullOrEmpty(modo))
            return ServidorAdministrado.Limpia(conexion.ManagementHost) is null ? ModoDeEjecucion.Local : ModoDeEjecucion.Ssh;
        if (string.Equals(modo, "Local", StringComparison.OrdinalIgnoreCase)) return ModoDeEjecucion.Local;
        if (string.Equals(modo, "Ssh", StringComparison.OrdinalIgnoreCase)) return ModoDeEjecucion.Ssh;
        if (string.Equals(modo, "WsMan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(modo, "WinRm", StringComparison.OrdinalIgnoreCase)) return ModoDeEjecucion.WinRm;
        throw new InvalidOperationException(
            $"Modo de ejecución '{modo}' desconocido. Los valores admitidos son 'Local', 'Ssh' y 'WsMan'.");
    }

    /// <summary>
    /// El endpoint SSH: el host de administración, su puerto (22 si falta o no es válido), el usuario, la
    /// huella fijada, la contraseña o la llave, y la elevación pedida.
    /// </summary>
    public static RemoteEndpoint AEndpointRemoto(IConexionRemotaDelDestino conexion)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        var host = ServidorAdministrado.Limpia(conexion.ManagementHost)
            ?? throw new InvalidOperationException("La conexión va por SSH pero no tiene host de administración.");
        if (string.IsNullOrWhiteSpace(conexion.SshUsername))
            throw new InvalidOperationException("La conexión va por SSH pero no tiene usuario.");

        return new RemoteEndpoint(
            host,
            Puerto(conexion.ManagementPort) ?? PuertoSsh,
            conexion.SshUsername.Trim(),
            conexion.SshHostKeyFingerprint ?? string.Empty,
            conexion.SshPassword,
            conexion.SshPrivateKeyPem,
            conexion.SshPrivateKeyPassphrase,
            string.Equals(conexion.PrivilegeMode?.Trim(), nameof(RemotePrivilegeMode.Sudo), StringComparison.OrdinalIgnoreCase)
                ? RemotePrivilegeMode.Sudo
                : RemotePrivilegeMode.None);
    }

    /// <summary>
    /// El endpoint WS-Management: el host de administración, su puerto (sin puerto, el de WinRM según
    /// haya huella o no), el usuario, la contraseña y la huella fijada del certificado del servidor.
    /// </summary>
    public static WsManEndpoint AEndpointWsMan(IConexionRemotaDelDestino conexion)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        var host = ServidorAdministrado.Limpia(conexion.ManagementHost);
        if (host is null || string.IsNullOrWhiteSpace(conexion.WinRmUsername) || string.IsNullOrEmpty(conexion.WinRmPassword))
            throw new TargetOperationFailedException(TargetFailureTokens.WinRmConexionIncompleta,
                "Por WinRM hacen falta el host de administración, el usuario y la contraseña. No se tocó nada.");

        return new WsManEndpoint(host, Puerto(conexion.ManagementPort), conexion.WinRmUsername.Trim(),
            conexion.WinRmPassword, conexion.WinRmCertificateThumbprint);
    }

    private static int? Puerto(string? texto)
        => int.TryParse(texto?.Trim(), out var puerto) && puerto is > 0 and <= 65535 ? puerto : null;
}
