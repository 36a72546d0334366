namespace Agent.Hypervisors;

/// <summary>
/// La conexión de gestión de un hipervisor, tal como la guarda el vault bajo <c>hypervisor-conn:&lt;nombre&gt;</c>:
/// el host, el puerto (texto; sin número, el del protocolo), la cuenta y la huella SHA-256 del certificado de
/// gestión que se fija (vacía: todavía sin fijar).
/// </summary>
public sealed record HypervisorConnectionInfo(
    string Host,
    string? Port,
    string Username,
    string Password,
    string? ManagementCertThumbprint);
