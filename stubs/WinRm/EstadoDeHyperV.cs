// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the Hyper-V role of the host (null: not installed),
// its virtual machines as Get-VM, Get-VMNetworkAdapter and the KVP exchange report them, and whether the WinRM
// account is in Administrators or Hyper-V Administrators.
namespace WinRm;

public sealed class EstadoDeHyperV
{
    public bool CuentaAutorizada { get; set; } = true;

    public List<MaquinaVirtual> Vms { get; set; } = [];
}

public sealed class MaquinaVirtual
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "Running";
    public List<string> IPAddresses { get; set; } = [];

    /// <summary>OSName of the guest's KVP intrinsic items; null when the guest reports none.</summary>
    public string? GuestOs { get; set; }
}
