using System.Text;
using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Hypervisors;

/// <summary>
/// Descubrimiento de máquinas virtuales de un Hyper-V accediendo <b>por WS-Man</b>, con
/// <see cref="IWsManExecutorFactory"/>, para los Agentes que no disponen de los cmdlets de
/// Windows.
/// <para>
/// El guion corre en el host con la cuenta configurada y devuelve, por cada máquina, su
/// nombre, su estado, su primera dirección IPv4 y el sistema del invitado que el Hyper-V
/// reporta por su intercambio KVP. Un fallo al leer la dirección o el sistema deja a la
/// máquina sin ese dato.
/// </para>
/// <para>
/// La lista viaja por STDOUT en una sola línea, marcada con <see cref="Marca"/> y como JSON
/// en Base64, para no depender de la codificación de la consola del host.
/// </para>
/// </summary>
public sealed class HyperVWinRmClient(IWsManExecutorFactory wsman) : IHypervisorClient
{
    /// <summary>Fallo de capacidad: el host no tiene el rol de Hyper-V.</summary>
    public const string RolAusente = "HYPERVISOR_HYPERV_NOT_INSTALLED";

    /// <summary>
    /// Fallo de capacidad: la cuenta de gestión, no miembro de los grupos que la autorizan,
    /// no puede leer <c>Get-VM</c>.
    /// </summary>
    public const string SinPermiso = "HYPERVISOR_HYPERV_ACCESS_DENIED";

    /// <summary>
    /// El host ha rechazado la autenticación de la cuenta que se le ha configurado:
    /// fallo de configuración, no del protocolo.
    /// </summary>
    public const string WinRmRechazoLaCuenta = "HYPERVISOR_WINRM_CREDENTIALS_REJECTED";

    // Los códigos de salida que el guion reserva a sus fallos.
    public const int SalidaSinHyperV = 70;
    /// <summary>
    /// These values are interpolated into the script, so changing one here changes what the script
    /// exits with; they must stay distinct from each other and from zero.
    /// </summary>
    public const int SalidaSinPermiso = 71;

    /// <summary>
    /// La marca de la línea en la que el guion lleva las máquinas (JSON en Base64); se la
    /// busca con «LastOrDefault» por si un mensaje del sistema se colara antes.
    /// </summary>
    public const string Marca = "ORBIT-HYPERV-VMS:";

    // El largo máximo que se conserva del sistema reportado por el invitado.
    private const int LargoDelSistema = 128;

    /// <summary>
    /// The script only ever exits with 70 or 71 for its own failures; any other error escapes
    /// through 'Stop' and surfaces as an unmapped exit code. An empty list from an account outside
    /// both groups is treated as denied rather than as a host with no machines.
    /// </summary>
    internal static readonly string Guion = $$"""
        $ErrorActionPreference = 'Stop'
        $p = New-Object Security.Principal.WindowsPrincipal([Security.Principal.WindowsIdentity]::GetCurrent())
        $autorizado = $p.IsInRole([Security.Principal.SecurityIdentifier]'S-1-5-32-544') -or $p.IsInRole([Security.Principal.SecurityIdentifier]'S-1-5-32-578')
        try { $vms = @(Hyper-V\Get-VM) }
        catch [System.Management.Automation.CommandNotFoundException] { exit {{SalidaSinHyperV}} }
        catch { if (-not $autorizado) { exit {{SalidaSinPermiso}} }; throw }
        if ($vms.Count -eq 0 -and -not $autorizado) { exit {{SalidaSinPermiso}} }
        $filas = @(foreach ($vm in $vms) {
            $ip = $null
            try {
                $ip = @(Hyper-V\Get-VMNetworkAdapter -VM $vm | ForEach-Object { $_.IPAddresses }) |
                    Where-Object { $_ -like '*.*' } | Select-Object -First 1
            } catch { }
            $so = $null
            try {
                $kvp = Get-CimInstance -Namespace 'root\virtualization\v2' -ClassName 'Msvm_KvpExchangeComponent' -Filter "SystemName='$($vm.Id)'"
                foreach ($item in @($kvp | ForEach-Object { $_.GuestIntrinsicExchangeItems })) {
                    $x = [xml]$item
                    if ($x.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE").InnerText -eq 'OSName') {
                        $so = $x.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE").InnerText
                    }
                }
            } catch { }
            [pscustomobject]@{ Name = [string]$vm.Name; State = [string]$vm.State; IpAddress = $ip; GuestOs = $so }
        })
        $json = ConvertTo-Json -InputObject $filas -Compress
        '{{Marca}}' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($json))
        """;

    public string TypeCode => "HyperV";

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo connection,
                                                                      CancellationToken ct)
    {
        // La conexión por WS-Man: el host, el puerto si es numérico, la cuenta configurada
        // y la huella del certificado de administración.
        WsManEndpoint endpoint;
        try
        {
            // A non-numeric or empty port becomes null rather than failing.
            endpoint = new WsManEndpoint(
                connection.Host.Trim(),
                int.TryParse(connection.Port, out var puerto) ? puerto : null,
                connection.Username.Trim(),
                connection.Password,
                connection.ManagementCertThumbprint);
        }
        catch (ArgumentException)
        {
            // Datos de conexión que el endpoint no admite.
            throw new HypervisorFailureException("HYPERVISOR_CONNECTION_INVALID");
        }

        try
        {
            // The session is disposed on every path, including the throws in the switch below.
            await using var sesion = await wsman.ConnectAsync(endpoint, ct);
            var attempt = await sesion.RunAsync(Guion, ct);
            switch (attempt.ExitCode)
            {
                case 0:
                    return Leer(attempt.StandardOutput);
                case SalidaSinHyperV:
                    // Rol ausente: una capacidad no disponible, no una respuesta vacía.
                    throw new HypervisorFailureException(RolAusente);
                case SalidaSinPermiso:
                    // La cuenta de gestión no puede leer «Get-VM».
                    throw new HypervisorFailureException(SinPermiso);
                // Unknown exit codes are left as a generic error, not a failure code, so they are
                // not shown as a known cause.
                default:
                    throw new InvalidOperationException(
                        $"El guion de Hyper-V terminó con el código {attempt.ExitCode}.");
            }
        }
        catch (WsManAuthenticationRejectedException)
        {
            // El host recibió la petición y rechazó la cuenta configurada.
            throw new HypervisorFailureException(WinRmRechazoLaCuenta);
        }
        catch (WsManCertificateMismatchException)
        {
            throw new HypervisorFailureException("HYPERVISOR_TLS_REJECTED");
        }
    }

    // Lo que el invitado publica como sistema llega tal cual: se cambian los caracteres de
    // control por espacios, se recorta y se corta al largo máximo; vacío, no hay dato.
    private static string? SistemaDelInvitado(string? publicado)
    {
        // For example, "Windows\r\nServer" becomes "Windows  Server"; a value made only of control
        // characters or blanks becomes null.
        var limpio = new string((publicado ?? string.Empty).Select(c => char.IsControl(c) ? ' ' : c)
            .ToArray()).Trim();
        return limpio.Length == 0
            ? null
            : limpio.Length > LargoDelSistema
                ? limpio[..LargoDelSistema]
                : limpio;
    }

    // Busca la última línea con la marca, decodifica el JSON en Base64 y descarta las filas
    // sin nombre.
    internal static List<DiscoveredVmInfo> Leer(string salida)
    {
        // Output lines may end in '\r', so each is trimmed before the prefix test; the last match
        // wins if earlier text happens to start with the marker.
        var marca = salida.Split('\n')
            .Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith(Marca, StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "El guion de Hyper-V terminó sin la línea de las máquinas.");
        // Base64 keeps the payload to ASCII, so the host console encoding cannot alter names; a
        // malformed payload throws FormatException from here.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(
            marca[Marca.Length..]));
        // ConvertTo-Json with -InputObject keeps an array even for one machine, so a single row
        // still deserializes as a list; a literal null yields an empty list.
        List<Fila> vms = System.Text.Json.JsonSerializer.Deserialize<List<Fila>>(json) ?? [];
        List<DiscoveredVmInfo> vmList = [];
        // Rows without a name are dropped, so the result can be shorter than what Get-VM returned.
        vmList.AddRange(vms.Where(f => !string.IsNullOrEmpty(f.Name))
            .Select(f => new DiscoveredVmInfo(f.Name, f.IpAddress, f.State, SistemaDelInvitado(f.GuestOs))));
        return vmList;
    }

    private sealed record Fila(
        string Name,
        string State,
        string? IpAddress,
        string? GuestOs = null);
}

/// <summary>
/// Fallo del motor de virtualización con causa definida: <see cref="Codigo"/> lleva la clave
/// que el portal traduce.
/// </summary>
public sealed class HypervisorFailureException(string codigo) : Exception(codigo)
{
    public string Codigo { get; } = codigo;
}
