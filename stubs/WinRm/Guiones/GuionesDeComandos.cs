// Part of the stubs/WinRm stand-in (a Windows host over WinRM): Core's PowerShellDeWindows command scripts — a
// declared command run under ConCodigoDeSalida, ExisteElComando, ExisteElServicio, ExisteAlguna — and the commands
// the connections declare: Restart-/Start-/Stop-Service (a service reads its certificate files when it starts, so
// what it serves changes then), httpd.exe -v and -t (Apache's configuration test reads the same files), and Tomcat's
// Test-Path check of the keystore's directory. Another command is "not recognized", as PowerShell says.
using System.Text.RegularExpressions;

namespace WinRm;

internal sealed class GuionesDeComandos : IFamiliaDeGuiones
{
    private static readonly string[] Cmdlets = ["Restart-Service", "Start-Service", "Stop-Service", "Get-Service", "Test-Path"];

    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (guion.StartsWith("$global:LASTEXITCODE = $null\r\ntry {\r\n", StringComparison.Ordinal))
        {
            var desde = "$global:LASTEXITCODE = $null\r\ntry {\r\n".Length;
            var hasta = guion.IndexOf("\r\n} catch { [Console]::Error.WriteLine($_.ToString()); exit 1 }", StringComparison.Ordinal);
            return hasta < desde ? null : Ejecutar(guion[desde..hasta].Trim(), host);
        }
        if (Regex.Match(guion, @"ParseInput\((" + Texto.Literal + ")") is { Success: true } analizar)
            return new Salida(Existe(Orden(Texto.Literales(analizar.Groups[1].Value)[0]), host) ? 0 : 3);
        if (Regex.Match(guion, @"^if \(Get-Service -Name (" + Texto.Literal + @") -ErrorAction SilentlyContinue\)") is { Success: true } servicio)
            return new Salida(host.Servicio(Texto.Literales(servicio.Groups[1].Value)[0]) is null ? 1 : 0);
        if (Regex.Match(guion, @"^foreach \(\$ruta in @\(([^)]*)\)\) \{ if \(Test-Path -LiteralPath \$ruta\)") is { Success: true } alguna)
            return new Salida(Texto.Literales(alguna.Groups[1].Value).Any(r => File.Exists(host.Local(r)) || Directory.Exists(host.Local(r))) ? 0 : 1);
        return null;
    }

    private static Salida Ejecutar(string comando, HostDeWindows host)
    {
        if (Regex.Match(comando, @"^if \(Test-Path -LiteralPath (" + Texto.Literal + @") -PathType Container\) \{ exit 0 \} else \{ exit (\d+) \}$") is { Success: true } dir)
            return new Salida(Directory.Exists(host.Local(Texto.Literales(dir.Groups[1].Value)[0])) ? 0 : int.Parse(dir.Groups[2].Value));

        if (Regex.Match(comando, @"^(Restart|Start|Stop)-Service\s+(?:-Name\s+)?(" + Texto.Literal + @"|[^\s']+)(?:\s+-Force)?$", RegexOptions.IgnoreCase) is { Success: true } orden)
        {
            var nombre = orden.Groups[2].Value.StartsWith('\'') ? Texto.Literales(orden.Groups[2].Value)[0] : orden.Groups[2].Value;
            if (host.Servicio(nombre) is not { } servicio)
                return new Salida(1, "", $"Cannot find any service with service name '{nombre}'.\r\n");
            var verbo = orden.Groups[1].Value.ToLowerInvariant();
            // Stopping a service stops the ones that depend on it; a restart starts again those that were running.
            var dependientes = verbo == "start" ? [] : host.Detener(servicio);
            if (verbo == "stop") return new Salida(0);
            try
            {
                host.Arrancar(servicio);
                if (verbo == "restart") foreach (var d in dependientes) host.Arrancar(d);
            }
            catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                return new Salida(1, "", $"Failed to start service '{servicio.Name} ({servicio.Name})'. {e.Message}\r\n");
            }
            return new Salida(0);
        }

        if (Regex.Match(comando, @"^& (" + Texto.Literal + @")\s*(.*)$") is { Success: true } programa)
        {
            var ruta = Texto.Literales(programa.Groups[1].Value)[0];
            if (!File.Exists(host.Local(ruta)))
                return new Salida(1, "", $"The term '{ruta}' is not recognized as the name of a cmdlet, function, script file, or operable program.\r\n");
            if (Path.GetFileName(ruta.Replace('\\', '/')).Equals("httpd.exe", StringComparison.OrdinalIgnoreCase))
                switch (programa.Groups[2].Value.Trim())
                {
                    case "-t": return ProbarApache(host);
                    case "-v": return new Salida(0, "Server version: Apache/2.4.62 (Win64)\r\n");
                }
        }

        var primera = Orden(comando) ?? comando;
        return new Salida(1, "", $"The term '{primera}' is not recognized as the name of a cmdlet, function, script file, or operable program.\r\n");
    }

    /// <summary>httpd -t: every Apache vhost's certificate and key files load and match.</summary>
    private static Salida ProbarApache(HostDeWindows host)
    {
        foreach (var servicio in host.Estado.Servicios.Where(s => s.Tls?.CertificateFile is not null))
        {
            try { using var _ = host.CertificadoDeLosArchivos(servicio.Tls!); }
            catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                return new Salida(1, "", $"AH00526: Syntax error: SSLCertificateFile/SSLCertificateKeyFile de {servicio.Name}: {e.Message}\r\n");
            }
        }
        return new Salida(0, "", "Syntax OK\r\n");
    }

    /// <summary>The command's name: the first word, or the path after the call operator.</summary>
    private static string? Orden(string comando)
    {
        var texto = comando.Trim();
        if (texto.StartsWith('&')) texto = texto[1..].TrimStart();
        if (texto.StartsWith('\'')) return Texto.Literales(texto).FirstOrDefault();
        return texto.Split([' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    }

    private static bool Existe(string? nombre, HostDeWindows host)
        => nombre is not null && (Cmdlets.Contains(nombre, StringComparer.OrdinalIgnoreCase)
            || (nombre.Length > 2 && nombre[1] == ':' && File.Exists(host.Local(nombre))));
}
