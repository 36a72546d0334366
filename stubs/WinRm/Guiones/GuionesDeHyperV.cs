// Part of the stubs/WinRm stand-in (a Windows host over WinRM): HyperVWinRmClient's script: Get-VM, each VM's first
// IPv4 from its network adapters and the guest's OSName from the KVP exchange, as the base64 JSON line it prints;
// exit 70 without the Hyper-V role, 71 when the WinRM account is in neither Administrators nor Hyper-V Administrators.
using System.Text.Json;

namespace WinRm;

internal sealed class GuionesDeHyperV : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (!guion.Contains(@"Hyper-V\Get-VM") || !guion.Contains("ORBIT-HYPERV-VMS:")) return null;
        if (host.Estado.HyperV is not { } hyperV) return new Salida(70);
        if (!hyperV.CuentaAutorizada) return new Salida(71);
        var filas = hyperV.Vms.Select(vm => new
        {
            Name = vm.Name,
            State = vm.State,
            IpAddress = vm.IPAddresses.FirstOrDefault(ip => ip.Contains('.')),
            GuestOs = vm.GuestOs,
        });
        return new Salida(0, "ORBIT-HYPERV-VMS:" + Texto.A64(JsonSerializer.Serialize(filas)) + "\r\n");
    }
}
