// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the scripts of 003_AgentInstallersSqlServer
// (SqlServerDescubrimiento and SqlServerPowerShell): discover the instances from Instance Names\SQL, import the PFX
// into LocalMachine\My, read and write the instance's Certificate value, read the network state (Tcp\Enabled,
// IPAll's ports, an enabled inbound rule for the fixed port), enable TCP, open the firewall, grant the service's
// account read on the key, and restart the service with its dependents (it loads the certificate the registry names).
using System.Text.RegularExpressions;

namespace WinRm;

internal sealed class GuionesDeSqlServer : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (guion.Contains("'ORBIT-SQL-CUENTA=' + $__i.Count")) return Descubrir(host);
        if (!guion.Contains("ORBIT-SQL-") && !guion.Contains(@"\MSSQLServer\SuperSocketNetLib") && !guion.Contains("New-NetFirewallRule -DisplayName $__nombre")
            && !guion.Contains("' no volvio a Running ' + $__n + ' segundos despues del reinicio.')")) return null;
        var valores = Texto.De64(guion);

        if (guion.Contains("'ORBIT-SQL-HUELLA=' + $__cert.Thumbprint")) return new Salida(0, "ORBIT-SQL-HUELLA=" + host.Importar(Texto.Bytes(guion), valores[0]) + "\r\n");
        if (guion.Contains("'ORBIT-SQL-CERTIFICADO=' +"))
            return new Salida(0, "ORBIT-SQL-CERTIFICADO=" + host.Estado.Registro.GetValueOrDefault(EstadoDeSqlServer.Red(valores[0]) + @"\Certificate", "") + "\r\n");
        if (guion.Contains("-Name 'Certificate' -Value $__huella -Type String"))
        {
            host.Estado.Registro[EstadoDeSqlServer.Red(valores[0]) + @"\Certificate"] = valores[1];
            return new Salida(0);
        }
        if (guion.Contains("'ORBIT-SQL-TCP=' +")) return LeerRed(host, valores[0]);
        if (Regex.Match(guion, @"-Name 'Enabled' -Value ([01]) -Type DWord") is { Success: true } tcp)
        {
            host.Estado.Registro[EstadoDeSqlServer.Red(valores[0]) + @"\Tcp\Enabled"] = tcp.Groups[1].Value;
            return new Salida(0);
        }
        if (Regex.Match(guion, @"New-NetFirewallRule -DisplayName \$__nombre -Direction Inbound -Action Allow -Protocol TCP -LocalPort (\d+)") is { Success: true } regla)
        {
            host.Estado.Firewall.Add(new ReglaDeFirewall { Name = valores[0], Protocol = "TCP", LocalPort = int.Parse(regla.Groups[1].Value) });
            return new Salida(0);
        }
        if (guion.Contains("'ORBIT-SQL-ACE=' +")) return Otorgar(host, servicio: valores[0], huella: valores[1]);
        if (guion.Contains("Restart-Service -Name $__svc -Force")) return Reiniciar(host, valores[0]);
        return null;
    }

    /// <summary>One line per value of Instance Names\SQL: name|id|service|whether that service exists.</summary>
    private static Salida Descubrir(HostDeWindows host)
    {
        var instancias = host.Estado.Registro.Where(r => r.Key.StartsWith(EstadoDeSqlServer.Instancias, StringComparison.OrdinalIgnoreCase)
            && !r.Key[EstadoDeSqlServer.Instancias.Length..].Contains('\\')).ToList();
        var salida = $"ORBIT-SQL-CUENTA={instancias.Count}\r\n";
        foreach (var (clave, id) in instancias)
        {
            var nombre = clave[EstadoDeSqlServer.Instancias.Length..];
            var servicio = nombre == "MSSQLSERVER" ? "MSSQLSERVER" : "MSSQL$" + nombre;
            salida += $"ORBIT-SQL-INSTANCIA={nombre}|{id}|{servicio}|{(host.Servicio(servicio) is null ? "False" : "True")}\r\n";
        }
        return new Salida(0, salida);
    }

    private static Salida LeerRed(HostDeWindows host, string id)
    {
        string Valor(string sub) => host.Estado.Registro.GetValueOrDefault(EstadoDeSqlServer.Red(id) + sub, "").Trim();
        var fijo = Valor(@"\Tcp\IPAll\TcpPort");
        // An enabled inbound TCP rule for the fixed port (the host's rules allow any program and service).
        var abierto = int.TryParse(fijo, out var puerto) && host.Estado.Firewall.Any(r => r.Enabled
            && string.Equals(r.Protocol, "TCP", StringComparison.OrdinalIgnoreCase) && (r.LocalPort == puerto || r.LocalPort == 0));
        return new Salida(0,
            $"ORBIT-SQL-TCP={Valor(@"\Tcp\Enabled")}\r\nORBIT-SQL-PUERTOFIJO={fijo}\r\nORBIT-SQL-PUERTODINAMICO={Valor(@"\Tcp\IPAll\TcpDynamicPorts")}\r\n" +
            $"ORBIT-SQL-FIREWALL={(abierto ? "1" : "0")}\r\n");
    }

    /// <summary>Read on the key file of the certificate for the service's account, unless it already had it.</summary>
    private static Salida Otorgar(HostDeWindows host, string servicio, string huella)
    {
        string Ace(string valor) => "ORBIT-SQL-ACE=" + valor + "\r\n";
        if (EstadoDeSqlServer.Cuenta(host, servicio) is not { } cuenta) return new Salida(0, Ace("sin-cuenta-de-servicio"));
        if (host.EnMy(huella) is not { } guardado)
            return new Salida(0, Ace("sin-certificado"));
        using (var cert = guardado.Cargar())
            if (!cert.HasPrivateKey) return new Salida(0, Ace("sin-clave-privada"));
        var sql = host.Estado.SqlServer;
        if (sql.PuedeLeer(guardado.Thumbprint, cuenta)) return new Salida(0, Ace("ya-estaba"));
        if (!sql.LectoresDeLlaves.TryGetValue(guardado.Thumbprint, out var lectores)) sql.LectoresDeLlaves[guardado.Thumbprint] = lectores = [];
        lectores.Add(cuenta);
        return new Salida(0, Ace("aplicada"));
    }

    /// <summary>Restart-Service -Force (its running dependents stop with it and are started again); the service loads its certificate.</summary>
    private static Salida Reiniciar(HostDeWindows host, string nombre)
    {
        if (host.Servicio(nombre) is not { } servicio)
            return new Salida(1, "", $"Cannot find any service with service name '{nombre}'.\r\n");
        var dependientes = host.Detener(servicio);
        try { host.Arrancar(servicio); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return new Salida(1, "", $"Failed to start service '{nombre}'. {e.Message}\r\nEl servicio {nombre} no volvio a Running 40 segundos despues del reinicio.\r\n");
        }
        foreach (var d in dependientes) host.Arrancar(d);
        return new Salida(0);
    }
}
