// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the /wsman endpoint. "Negotiate" authentication on
// every request (the agent's handler repeats the three legs per request over HTTPS: none, NEGOTIATE, AUTHENTICATE),
// then the WS-Management shell messages: Create → ShellId, Command → CommandId, Send (stdin, base64, End) runs the
// script, Receive → stdout/stderr streams and CommandState Done with the exit code, Signal, Delete.
using System.Collections.Concurrent;
using System.Text;
using System.Xml.Linq;

namespace WinRm;

public sealed class ServicioWsMan(HostDeWindows host, NtlmServidor ntlm)
{
    private static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Rsp = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell";
    private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace W = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
    private const string Shell = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell";

    /// <summary>The challenge issued on each connection, for its AUTHENTICATE leg.</summary>
    private readonly ConcurrentDictionary<string, byte[]> desafios = new();

    /// <summary>Open shells: their commands and, once stdin has ended, each command's result.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Salida?>> shells = new();

    public async Task AtenderAsync(HttpContext http)
    {
        if (!await AutenticadoAsync(http)) return;

        using var lector = new StreamReader(http.Request.Body, Encoding.UTF8);
        var cuerpo = await lector.ReadToEndAsync();
        XDocument pedido;
        try { pedido = XDocument.Parse(cuerpo); }
        catch (System.Xml.XmlException) { await FallaAsync(http, "El cuerpo no es un sobre SOAP."); return; }

        var accion = pedido.Descendants(Wsa + "Action").FirstOrDefault()?.Value ?? "";
        var shellId = pedido.Descendants(W + "Selector").FirstOrDefault(s => (string?)s.Attribute("Name") == "ShellId")?.Value;
        var comandos = shellId is null ? null : shells.GetValueOrDefault(shellId);
        if (!accion.EndsWith("/Create") && comandos is null)
        {
            await FallaAsync(http, $"The request for the Windows Remote Shell with ShellId {shellId} failed because the shell was not found on the server.");
            return;
        }

        switch (accion)
        {
            // The shell options in the request, such as code page or streams, are ignored here;
            // Windows applies them to the new shell.
            case "http://schemas.xmlsoap.org/ws/2004/09/transfer/Create":
                var nuevo = Guid.NewGuid().ToString("D").ToUpperInvariant();
                shells[nuevo] = new();
                await ResponderAsync(http, accion + "Response", new XElement(Rsp + "Shell",
                    new XElement(Rsp + "ShellId", nuevo), new XElement(Rsp + "ResourceUri", Shell + "/cmd")));
                break;
            case Shell + "/Command":
                var comando = Guid.NewGuid().ToString("D").ToUpperInvariant();
                comandos![comando] = null;
                await ResponderAsync(http, accion + "Response", new XElement(Rsp + "CommandResponse", new XElement(Rsp + "CommandId", comando)));
                break;
            // Here the script runs whole when the Send arrives, whether or not End is set; on
            // Windows, Command starts the process and Send only feeds its stdin.
            case Shell + "/Send":
                var stream = pedido.Descendants(Rsp + "Stream").First();
                var id = (string?)stream.Attribute("CommandId") ?? "";
                if (!comandos!.ContainsKey(id)) { await FallaAsync(http, "The command was not found."); return; }
                var stdin = Encoding.UTF8.GetString(Convert.FromBase64String(stream.Value));
                comandos[id] = Despachador.Correr(Despachador.Desenvolver(stdin), host);
                await ResponderAsync(http, accion + "Response", new XElement(Rsp + "SendResponse"));
                break;
            // Here a single Receive returns all output with State Done, and a command without
            // input faults; Windows may spread output over several Receive calls with State
            // Running in between.
            case Shell + "/Receive":
                var pedidoDe = (string?)pedido.Descendants(Rsp + "DesiredStream").First().Attribute("CommandId") ?? "";
                if (comandos!.GetValueOrDefault(pedidoDe) is not { } salida) { await FallaAsync(http, "The command has no input yet."); return; }
                await ResponderAsync(http, accion + "Response", new XElement(Rsp + "ReceiveResponse",
                    Flujo("stdout", pedidoDe, salida.Stdout), Flujo("stderr", pedidoDe, salida.Stderr),
                    new XElement(Rsp + "CommandState", new XAttribute("CommandId", pedidoDe),
                        new XAttribute("State", Shell + "/CommandState/Done"),
                        new XElement(Rsp + "ExitCode", salida.Codigo))));
                break;
            case Shell + "/Signal":
                var senal = (string?)pedido.Descendants(Rsp + "Signal").First().Attribute("CommandId") ?? "";
                comandos!.TryRemove(senal, out _);
                await ResponderAsync(http, accion + "Response", new XElement(Rsp + "SignalResponse"));
                break;
            case "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete":
                shells.TryRemove(shellId!, out _);
                await ResponderAsync(http, accion + "Response", null);
                break;
            default:
                await FallaAsync(http, $"The WS-Management service does not support the action {accion}.");
                break;
        }
    }

    private static IEnumerable<XElement> Flujo(string nombre, string comando, string texto)
    {
        if (texto.Length > 0)
            yield return new XElement(Rsp + "Stream", new XAttribute("Name", nombre), new XAttribute("CommandId", comando),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)));
        yield return new XElement(Rsp + "Stream", new XAttribute("Name", nombre), new XAttribute("CommandId", comando), new XAttribute("End", "true"));
    }

    /// <summary>
    /// The three legs: no token → 401 "Negotiate"; NEGOTIATE → 401 with the challenge; AUTHENTICATE → on, or 401 with
    /// no challenge when the user, the password or the channel binding is wrong.
    /// </summary>
    private async Task<bool> AutenticadoAsync(HttpContext http)
    {
        var cabecera = http.Request.Headers.Authorization.ToString();
        byte[]? token = null;
        if (cabecera.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
        {
            try { token = Convert.FromBase64String(cabecera["Negotiate ".Length..].Trim()); }
            catch (FormatException) { token = null; }
        }

        var conexion = http.Connection.Id;
        if (token is { Length: > 12 } && token[8] == 1 && ntlm.Desafiar(token) is { } desafio)
        {
            desafios[conexion] = desafio.Desafio;
            await RechazarAsync(http, "Negotiate " + Convert.ToBase64String(desafio.Mensaje));
            return false;
        }
        if (token is { Length: > 12 } && token[8] == 3 && desafios.TryRemove(conexion, out var emitido))
        {
            var motivo = ntlm.Verificar(token, emitido);
            if (motivo is null) return true;
            Console.Error.WriteLine($"WinRM (stand-in): autenticación rechazada: {motivo}");
        }
        await RechazarAsync(http, "Negotiate");
        return false;
    }

    private static async Task RechazarAsync(HttpContext http, string desafio)
    {
        // The body is read whole, so the connection stays usable for the next leg.
        await http.Request.Body.CopyToAsync(Stream.Null);
        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        http.Response.Headers.WWWAuthenticate = desafio;
    }

    private static Task ResponderAsync(HttpContext http, string accion, XElement? cuerpo)
        => EscribirAsync(http, 200, new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName), new XAttribute(XNamespace.Xmlns + "wsa", Wsa.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName), new XAttribute(XNamespace.Xmlns + "rsp", Rsp.NamespaceName),
            new XElement(S + "Header",
                new XElement(Wsa + "Action", accion),
                new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid().ToString("D").ToUpperInvariant())),
            new XElement(S + "Body", cuerpo)));

    /// <summary>
    /// Faults here carry only a Code value and a Reason; Windows faults also carry a WSManFault
    /// detail with a numeric code.
    /// </summary>
    private static Task FallaAsync(HttpContext http, string texto)
        => EscribirAsync(http, 500, new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XElement(S + "Body", new XElement(S + "Fault",
                new XElement(S + "Code", new XElement(S + "Value", "s:Receiver")),
                new XElement(S + "Reason", new XElement(S + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), texto))))));

    private static async Task EscribirAsync(HttpContext http, int estado, XElement sobre)
    {
        http.Response.StatusCode = estado;
        http.Response.ContentType = "application/soap+xml;charset=UTF-8";
        await http.Response.WriteAsync(sobre.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
    }
}
