// Part of the stubs/WinRm stand-in (a Windows host over WinRM): what powershell.exe does with the script the agent
// sends. The stdin is WsManSoap's one line (the script in base64 under Invoke-Expression); the script is then
// recognised by the text its builder writes and handed to its family, one class per file in this folder. A later
// family (SQL Server, Cerberus, AD CS, Hyper-V) is one more file here and one more line in Familias.
using System.Text;
using System.Text.RegularExpressions;

namespace WinRm;

/// <summary>What a script printed and its exit code.</summary>
public sealed record Salida(int Codigo, string Stdout = "", string Stderr = "");

/// <summary>One family of scripts: answers the ones it recognises (null for the others) from the host's state.</summary>
public interface IFamiliaDeGuiones
{
    Salida? Correr(string guion, HostDeWindows host);
}

public static class Despachador
{
    private static readonly IFamiliaDeGuiones[] Familias =
    [
        new GuionesDeSesion(),
        new GuionesDeIis(),
        new GuionesDeIntermedios(),
        new GuionesDeCerberus(),
        new GuionesDeSqlServer(),
        new GuionesDeAdCs(),
        new GuionesDeHyperV(),
        new GuionesDeComandos(),
        new GuionesDeArchivos(),
    ];

    /// <summary>The script inside WsManSoap's line; any other stdin as it came.</summary>
    public static string Desenvolver(string stdin)
    {
        var linea = Regex.Match(stdin, @"^\$__s = \[Text\.Encoding\]::UTF8\.GetString\(\[Convert\]::FromBase64String\('([A-Za-z0-9+/=]*)'\)\); Invoke-Expression \$__s\s*$");
        return linea.Success ? Encoding.UTF8.GetString(Convert.FromBase64String(linea.Groups[1].Value)) : stdin;
    }

    /// <summary>Runs the script against the host, one at a time, and keeps what it changed.</summary>
    public static Salida Correr(string guion, HostDeWindows host)
    {
        lock (host.Cerrojo)
        {
            foreach (var familia in Familias)
            {
                Salida? salida;
                try { salida = familia.Correr(guion, host); }
                // A terminating error under $ErrorActionPreference = 'Stop': exit 1, the message on stderr.
                catch (Exception e)
                {
                    salida = new Salida(1, "", e.Message + "\r\n");
                }
                if (salida is null) continue;
                host.Guardar();
                return salida;
            }
            var primera = guion.Split('\n').FirstOrDefault()?.Trim() ?? "";
            Console.Error.WriteLine($"WinRM (stand-in): guion no reconocido: {primera}");
            return new Salida(1, "", $"The term '{primera}' is not recognized as the name of a cmdlet, function, script file, or operable program.\r\n");
        }
    }
}

/// <summary>How values travel in the scripts: single-quoted literals (quotes doubled) and base64.</summary>
internal static class Texto
{
    /// <summary>A single-quoted literal: any quote inside it (the typographic ones too) doubled.</summary>
    public const string Literal = @"'(?:[^'\u2018\u2019\u201A\u201B]|['\u2018\u2019\u201A\u201B]{2})*'";

    /// <summary>The values of the single-quoted literals, in order (a doubled quote is one quote).</summary>
    public static List<string> Literales(string texto)
        => Regex.Matches(texto, Literal)
            .Select(m => Regex.Replace(m.Value[1..^1], @"(['\u2018\u2019\u201A\u201B])\1", "$1")).ToList();

    /// <summary>The value of the first <c>$nombre = 'literal'</c>.</summary>
    public static string? Variable(string guion, string nombre)
    {
        var m = Regex.Match(guion, @"\$" + nombre + " = (" + Literal + ")");
        return m.Success ? Literales(m.Groups[1].Value)[0] : null;
    }

    /// <summary>The UTF-8 text of each <c>De64 '…'</c>, in order.</summary>
    public static List<string> De64(string guion)
        => Regex.Matches(guion, @"De64 '([A-Za-z0-9+/=]*)'").Select(m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))).ToList();

    /// <summary>The bytes of the first <c>FromBase64String('…')</c>.</summary>
    public static byte[] Bytes(string guion)
        => Convert.FromBase64String(Regex.Match(guion, @"FromBase64String\('([A-Za-z0-9+/=]*)'\)").Groups[1].Value);

    public static string A64(string valor) => Convert.ToBase64String(Encoding.UTF8.GetBytes(valor));
}

/// <summary>The first command of every session (WsManExecutorFactory): the computer's name.</summary>
internal sealed class GuionesDeSesion : IFamiliaDeGuiones
{
    public Salida? Correr(string guion, HostDeWindows host)
        => guion.Trim() == "$env:COMPUTERNAME" ? new Salida(0, host.Estado.ComputerName + "\r\n") : null;
}
