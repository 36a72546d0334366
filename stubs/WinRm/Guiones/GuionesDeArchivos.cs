// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the file scripts — WsManExecutor's upload and
// download, and Core's PowerShellDeWindows Respaldar, Escribir, Restaurar, Descartar and Lugar — on the host's files
// (files/<drive>/… of the state directory). The backup of a file is ruta.clmbak beside it.
namespace WinRm;

internal sealed class GuionesDeArchivos : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (guion.Contains("$rutas = @(") && guion.Contains("ReparsePoint"))
            return Lugar(guion, host);

        if (Texto.Variable(guion, "ruta") is not { } ruta) return null;
        var local = host.Local(ruta);
        var bak = Texto.Variable(guion, "bak") is { } b ? host.Local(b) : null;

        if (guion.Contains("[Convert]::ToBase64String([IO.File]::ReadAllBytes($ruta))"))
            return File.Exists(local) ? new Salida(0, Convert.ToBase64String(File.ReadAllBytes(local)) + "\r\n") : new Salida(66);

        if (guion.Contains("[IO.File]::WriteAllBytes($ruta, [Convert]::FromBase64String('") || guion.Contains("$bytes = [Convert]::FromBase64String('"))
        {
            // The directory must exist: WriteAllBytes does not create it.
            if (!Directory.Exists(Path.GetDirectoryName(local)))
                return new Salida(1, "", $"Could not find a part of the path '{ruta}'.\r\n");
            File.WriteAllBytes(local, Texto.Bytes(guion));
            return new Salida(0);
        }

        if (bak is null) return null;
        if (guion.Contains("Copy-Item -LiteralPath $ruta -Destination $bak"))
        {
            if (File.Exists(local)) File.Copy(local, bak, overwrite: true);
            else if (File.Exists(bak)) File.Delete(bak);
            return new Salida(0);
        }
        if (guion.Contains("Copy-Item -LiteralPath $bak -Destination $ruta"))
        {
            if (File.Exists(bak)) File.Copy(bak, local, overwrite: true);
            else if (guion.Contains("elseif (Test-Path -LiteralPath $ruta) { Remove-Item") && File.Exists(local)) File.Delete(local);
            return new Salida(0);
        }
        if (guion.Contains("$fs = [IO.File]::Open($bak"))
        {
            if (File.Exists(bak))
            {
                File.WriteAllBytes(bak, new byte[new FileInfo(bak).Length]);
                File.Delete(bak);
            }
            return new Salida(0);
        }
        return null;
    }

    /// <summary>Exit 10 when a path or one of its directories is a reparse point (a link on this host's files), else 0.</summary>
    private static Salida Lugar(string guion, HostDeWindows host)
    {
        var lista = guion[(guion.IndexOf("$rutas = @(", StringComparison.Ordinal) + "$rutas = @(".Length)..];
        lista = lista[..lista.IndexOf(")\r\n", StringComparison.Ordinal)];
        foreach (var ruta in Texto.Literales(lista))
        {
            // From the path up to the drive: any existing one that is a link.
            var raiz = host.Local(ruta[..3]);
            for (var p = host.Local(ruta); p.Length >= raiz.Length; p = Path.GetDirectoryName(p) ?? "")
                if ((File.Exists(p) || Directory.Exists(p)) && new FileInfo(p).LinkTarget is not null) return new Salida(10);
        }
        return new Salida(0);
    }
}
