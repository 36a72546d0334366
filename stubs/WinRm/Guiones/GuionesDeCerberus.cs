// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the scripts of 004_AgentInstallersCerberus
// (CerberusPowerShell): find the Cerberus service (Win32_Service), write the certificate pair file,
// back up settings.xml, point its secure block at the pair with the service stopped (the service loads it when it
// starts again), restore the pair from the backup, discard the backup, read the host's addresses, and read the
// anti-abuse rules and blocks. A script's own failure is one ORBIT-CERBERUS-ERROR line and exit 1, as its trap does.
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WinRm;

internal sealed class GuionesDeCerberus : IFamiliaDeGuiones
{
    private sealed class FalloPropio(string mensaje) : Exception(mensaje);

    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (!guion.Contains("ORBIT-CERBERUS-")) return null;
        try
        {
            return Correr(guion, host, Texto.De64(guion));
        }
        catch (FalloPropio e)
        {
            return new Salida(1, "ORBIT-CERBERUS-ERROR=" + e.Message + "\r\n");
        }
    }

    private static Salida? Correr(string guion, HostDeWindows host, List<string> valores)
    {
        if (guion.Contains("Get-CimInstance -ClassName Win32_Service")) return Buscar(host, valores[0]);
        if (guion.Contains("GetAllNetworkInterfaces()"))
            return new Salida(0, $"ORBIT-CERBERUS-DIRECCIONES={host.Estado.Direcciones.Count}\r\n"
                + string.Concat(host.Estado.Direcciones.Select(d => "ORBIT-CERBERUS-DIRECCION=" + d + "\r\n")));
        if (guion.Contains("'ORBIT-CERBERUS-REGLAS=' +")) return Proteccion(host);
        if (guion.Contains("'ORBIT-CERBERUS-PAR=' +")) return Respaldar(host, valores[0]);
        if (guion.Contains("if (-not $__ya) { Protegido $__ruta $__bytes $__lector }")) return EscribirArchivo(host, valores[1], Texto.Bytes(guion));
        if (guion.Contains("'ORBIT-CERBERUS-LISTO=descartado'"))
        {
            var ahora = Cerberus.Par(host, Cerberus.Settings);
            Limpiar(host, ahora[0], ahora[1]);
            File.Delete(host.Local(Cerberus.Ruta(valores[0])));
            return new Salida(0, "ORBIT-CERBERUS-LISTO=descartado\r\n");
        }
        if (guion.Contains("$__esperado = @($__ruta, $__ruta)"))
        {
            var ruta = Cerberus.Ruta("certificates", valores[1]);
            Cerberus.Par(host, Cerberus.Settings);
            if (!File.Exists(host.Local(ruta))) throw new FalloPropio("el archivo del par no esta en certificates.");
            return ConElServicioDetenido(host, valores[0], [ruta, ruta, "", ""], despues: null);
        }
        if (guion.Contains("$__antes = Par $__copia"))
        {
            var copia = Cerberus.Ruta(valores[1]);
            Cerberus.Par(host, Cerberus.Settings);
            if (!File.Exists(host.Local(copia))) throw new FalloPropio("no esta la copia de settings.xml del respaldo.");
            var antes = Cerberus.Par(host, copia);
            var ahora = Cerberus.Par(host, Cerberus.Settings);
            void Despues() { Limpiar(host, antes[0], antes[1]); File.Delete(host.Local(copia)); }
            if (host.Servicio(valores[0])?.Status == "Running" && antes.SequenceEqual(ahora, StringComparer.Ordinal))
            {
                Despues();
                return new Salida(0, "ORBIT-CERBERUS-LISTO=sin-cambios\r\n");
            }
            return ConElServicioDetenido(host, valores[0], antes, Despues);
        }
        return null;
    }

    private static ServicioDelHost Servicio(HostDeWindows host, string nombre)
        => host.Servicio(nombre) ?? throw new InvalidOperationException($"Cannot find any service with service name '{nombre}'.");

    /// <summary>The declared service, or those whose name is like *Cerberus*: name|state|account, in base64.</summary>
    private static Salida Buscar(HostDeWindows host, string declarado)
    {
        var servicios = host.Estado.Servicios.Where(s => declarado.Length > 0
            ? string.Equals(s.Name, declarado, StringComparison.OrdinalIgnoreCase)
            : s.Name.Contains("Cerberus", StringComparison.OrdinalIgnoreCase)).ToList();
        return new Salida(0, $"ORBIT-CERBERUS-CUENTA={servicios.Count}\r\n" + string.Concat(servicios.Select(s =>
            "ORBIT-CERBERUS-SERVICIO=" + Texto.A64(s.Name) + "|" + Texto.A64(s.Status) + "|"
            + Texto.A64(host.Estado.Registro.GetValueOrDefault(@"HKLM:\SYSTEM\CurrentControlSet\Services\" + s.Name + @"\ObjectName", "")) + "\r\n")));
    }

    /// <summary>settings.xml's //blockList rules, the server's clock, and the items of every ip_access_*.xml.</summary>
    private static Salida Proteccion(HostDeWindows host)
    {
        var reglas = XDocument.Load(host.Local(Cerberus.Settings)).Descendants("blockList").FirstOrDefault(b => b.Element("enableDosProtection") is not null);
        string V(XElement? e, string n) => e?.Element(n)?.Value ?? "";
        var salida = "ORBIT-CERBERUS-REGLAS=" + (reglas is null ? "" : string.Join('|', V(reglas, "enableDosProtection"), V(reglas, "enableAutoBlocking"),
            V(reglas, "failedAttempLimit"), V(reglas, "timeBeforeReset"))) + "\r\n";
        // The clock reported is the one of the process running this code, as UTC in round-trip
        // ("o") format, not one read from the host.
        salida += "ORBIT-CERBERUS-AHORA=" + DateTime.UtcNow.ToString("o") + "\r\n";
        var carpeta = host.Local(Cerberus.Carpeta);
        var items = Directory.GetFiles(carpeta, "ip_access_*.xml")
            .SelectMany(f => XDocument.Load(f).Descendants().Where(e => e.Name.LocalName == "blockList").SelectMany(b => b.Elements().Where(e => e.Name.LocalName == "item")))
            .ToList();
        salida += $"ORBIT-CERBERUS-BLOQUEOS={items.Count}\r\n";
        foreach (var i in items)
            salida += "ORBIT-CERBERUS-BLOQUEO=" + Texto.A64(V(i, "address")) + "|" + V(i.Element("blockedSince"), "date") + "|" + V(i.Element("blockFor"), "minutes")
                + "|" + Texto.A64((string?)i.Parent!.Attribute("mode") ?? "") + "|" + Texto.A64((string?)i.Attribute("type") ?? "")
                + "|" + Texto.A64(V(i, "addressFrom")) + "|" + Texto.A64(V(i, "addressTo")) + "\r\n";
        return new Salida(0, salida);
    }

    /// <summary>A protected copy of settings.xml under the given name (after deleting own copies older than an hour); the pair in use.</summary>
    private static Salida Respaldar(HostDeWindows host, string copia)
    {
        var par = Cerberus.Par(host, Cerberus.Settings);
        foreach (var vieja in Directory.GetFiles(host.Local(Cerberus.Carpeta), "settings.xml.orbit-respaldo-*"))
            if (Regex.IsMatch(Path.GetFileName(vieja), "^settings\\.xml\\.orbit-respaldo-[0-9a-f]{16}$") && Path.GetFileName(vieja) != copia
                && File.GetLastWriteTimeUtc(vieja) < DateTime.UtcNow.AddHours(-1))
                File.Delete(vieja);
        var destino = host.Local(Cerberus.Ruta(copia));
        if (File.Exists(destino)) throw new IOException($"The file '{Cerberus.Ruta(copia)}' already exists.");
        File.Copy(host.Local(Cerberus.Settings), destino);
        return new Salida(0, "ORBIT-CERBERUS-PAR=" + Texto.A64(par[0]) + "|" + Texto.A64(par[1]) + "|" + Texto.A64(par[2]) + "|"
            + (par[3].Length > 0 ? "True" : "False") + "\r\n");
    }

    /// <summary>The pair file in certificates\: written once; the same content again is left alone, another content refused.</summary>
    private static Salida EscribirArchivo(HostDeWindows host, string nombre, byte[] contenido)
    {
        var local = host.Local(Cerberus.Ruta("certificates", nombre));
        var ya = File.Exists(local);
        if (ya && !File.ReadAllBytes(local).AsSpan().SequenceEqual(contenido)) throw new FalloPropio("ya hay un archivo con ese nombre y otro contenido.");
        if (!ya)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.WriteAllBytes(local, contenido);
        }
        return new Salida(0, "ORBIT-CERBERUS-LISTO=" + (ya ? "ya-estaba" : "escrito") + "\r\n");
    }

    /// <summary>
    /// Stops the service (and its running dependents), writes the pair into settings.xml, starts them again whatever
    /// happened, reports the cut, and checks the service came back with the pair written.
    /// </summary>
    private static Salida ConElServicioDetenido(HostDeWindows host, string nombre, string[] par, Action? despues)
    {
        var servicio = Servicio(host, nombre);
        var dependientes = host.Detener(servicio);
        var corte = Stopwatch.StartNew();
        string? fallo = null;
        try { Cerberus.Escribir(host, Cerberus.Settings, par); }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.Xml.XmlException) { fallo = e.Message; }
        finally
        {
            try { host.Arrancar(servicio); } catch (Exception e) when (e is IOException or InvalidOperationException or System.Security.Cryptography.CryptographicException) { }
            foreach (var d in dependientes) try { host.Arrancar(d); } catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }
        var salida = $"ORBIT-CERBERUS-CORTE={(int)corte.Elapsed.TotalMilliseconds}\r\n";
        // Status is read once, right after the starts, with no wait in between; a service that
        // Arrancar leaves stopped counts at once as not back, though the error line below speaks
        // of 40 seconds.
        var volvio = servicio.Status == "Running";
        if (fallo is not null)
            return new Salida(1, salida + "ORBIT-CERBERUS-ERROR=no se pudo escribir settings.xml; quedo como estaba"
                + (volvio ? $" y el servicio {nombre} volvio a Running." : $", pero el servicio {nombre} NO volvio a Running.") + "\r\n");
        if (!volvio) return new Salida(1, salida + $"ORBIT-CERBERUS-ERROR=settings.xml quedo escrito, pero el servicio {nombre} no volvio a Running en 40 segundos.\r\n");
        var queda = Cerberus.Par(host, Cerberus.Settings);
        if (queda[0] != par[0] || queda[1] != par[1]) return new Salida(1, salida + "ORBIT-CERBERUS-ERROR=Cerberus arranco con otro par que el escrito en settings.xml.\r\n");
        try { despues?.Invoke(); } catch (IOException) { }
        return new Salida(0, salida + "ORBIT-CERBERUS-LISTO=par-escrito\r\n");
    }

    /// <summary>Deletes Orbit's own pair files (orbit-&lt;16 hex&gt;.pem) other than the two in use.</summary>
    private static void Limpiar(HostDeWindows host, string a, string b)
    {
        var certificados = host.Local(Cerberus.Ruta("certificates"));
        if (!Directory.Exists(certificados)) return;
        foreach (var archivo in Directory.GetFiles(certificados, "orbit-*.pem"))
        {
            var ruta = Cerberus.Ruta("certificates", Path.GetFileName(archivo));
            if (Regex.IsMatch(Path.GetFileName(archivo), "^orbit-[0-9a-f]{16}\\.pem$")
                && !string.Equals(ruta, a, StringComparison.OrdinalIgnoreCase) && !string.Equals(ruta, b, StringComparison.OrdinalIgnoreCase))
                File.Delete(archivo);
        }
    }
}
