using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Agent.Remote.WsMan;

/// <summary>
/// Construcción y análisis de los mensajes SOAP de WS-Management que &quot;habla&quot;
/// WinRM: crear un shell, lanzar un comando, enviarle texto por stdin, recibir su
/// salida y borrar el shell.
///
/// Se construyen con <b>XDocument</b> en vez de cadenas interpoladas sobre una
/// plantilla.
/// </summary>
public static class WsManSoap
{
    private static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Rsp = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell";
    private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace W = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";

    private const string ShellUri = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/cmd";
    private const string DoneState = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/CommandState/Done";

    /// <summary>
    /// Options apply to the whole shell: the 65001 code page and no-profile settings last for every
    /// command run in it.
    /// </summary>
    public static string CreateShell(Uri to, TimeSpan operationTimeout) => Envelope(
        to,
        "http://schemas.xmlsoap.org/ws/2004/09/transfer/Create",
        operationTimeout,
        body: new XElement(Rsp + "Shell",
            new XElement(Rsp + "InputStreams", "stdin"),
            new XElement(Rsp + "OutputStreams", "stdout stderr")),
        options: new[]
        {
            // UTF-8 en stdout: de lo contrario los caracteres no-ASCII llegan con el
            // código de página OEM y se corrompen.
            ("WINRS_CODEPAGE", "65001"),
            ("WINRS_NOPROFILE", "TRUE"),
        });

    /// <summary>
    /// Lanza un PowerShell que lee el script de su <b>stdin</b> (<c>-Command -</c>).
    /// </summary>
    public static string Command(Uri to, string shellId, TimeSpan operationTimeout) => Envelope(
        to,
        "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Command",
        operationTimeout,
        selectors: new[] { ("ShellId", shellId) },
        body: new XElement(Rsp + "CommandLine",
            new XElement(Rsp + "Command", "powershell.exe"),
            new XElement(Rsp + "Arguments", "-NoProfile"),
            new XElement(Rsp + "Arguments", "-NonInteractive"),
            new XElement(Rsp + "Arguments", "-ExecutionPolicy"),
            new XElement(Rsp + "Arguments", "Bypass"),
            new XElement(Rsp + "Arguments", "-Command"),
            new XElement(Rsp + "Arguments", "-")
        ),
        options: new[]
        {
            // Lanza powershell.exe directamente, sin pasar por cmd.exe.
            ("WINRS_SKIP_CMD_SHELL", "TRUE"),
        });

    /// <summary>
    /// Manda el trabajo al <c>stdin</c> y cierra el stream con <c>End="true"</c>.
    ///
    /// El trabajo va en <b>una sola línea</b> (<see cref="EnUnaLinea"/>).
    /// </summary>
    public static string SendStdin(Uri to, string shellId, string commandId, string script) => Envelope(
        to,
        "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send",
        TimeSpan.FromMinutes(2),
        selectors: new[] { ("ShellId", shellId) },
        body: new XElement(Rsp + "Send",
            new XElement(Rsp + "Stream",
                new XAttribute("Name", "stdin"),
                new XAttribute("CommandId", commandId),
                new XAttribute("End", "true"),
                // El contenido del stream va en Base64.
                Convert.ToBase64String(Encoding.UTF8.GetBytes(EnUnaLinea(script))))));

    /// <summary>
    /// Envuelve el script en una sola línea que lo decodifica de Base64 y lo
    /// ejecuta con <c>Invoke-Expression</c>.
    /// </summary>
    internal static string EnUnaLinea(string script)
    {
        // Base64 leaves only letters, digits, '+', '/' and '=', so the script cannot break out of
        // the single-quoted literal whatever quotes or newlines it holds. A 3-byte script becomes
        // 4 Base64 characters.
        byte[] utf8 = Encoding.UTF8.GetBytes(script);
        return "$__s = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('"
            + Convert.ToBase64String(utf8)
            + "')); Invoke-Expression $__s";
    }

    /// <summary>
    /// Each call returns what is buffered so far; the caller repeats it until ReadReceive reports
    /// Done.
    /// </summary>
    public static string Receive(Uri to, string shellId, string commandId, TimeSpan operationTimeout) => Envelope(
        to,
        "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Receive",
        operationTimeout,
        selectors: new[] { ("ShellId", shellId) },
        body: new XElement(Rsp + "Receive",
            new XElement(Rsp + "DesiredStream",
                new XAttribute("CommandId", commandId),
                "stdout stderr")));

    /// <summary>
    /// Sends the terminate signal for one command; the shell stays open and still needs
    /// DeleteShell.
    /// </summary>
    public static string Signal(Uri to, string shellId, string commandId) => Envelope(
        to,
        "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Signal",
        TimeSpan.FromMinutes(1),
        selectors: new[] { ("ShellId", shellId) },
        body: new XElement(Rsp + "Signal",
            new XAttribute("CommandId", commandId),
            new XElement(Rsp + "Code", "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/signal/terminate")));

    public static string DeleteShell(Uri to, string shellId) => Envelope(
        to,
        "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete",
        TimeSpan.FromMinutes(1),
        selectors: new[] { ("ShellId", shellId) },
        body: null);

    /// <summary>El identificador del shell en la respuesta de creación.</summary>
    public static string ReadShellId(string xml)
    {
        // Throws XmlException on malformed or empty input; only an absent ShellId becomes
        // InvalidOperationException.
        var doc = XDocument.Parse(xml);
        var id = doc.Descendants(Rsp + "ShellId").FirstOrDefault()?.Value;
        if (id is null)
        {
            throw new InvalidOperationException("El WinRM no devolvió un ShellId al crear el shell.");
        }

        return id;
    }

    public static string ReadCommandId(string xml)
    {
        var doc = XDocument.Parse(xml);
        var id = doc.Descendants(Rsp + "CommandId").FirstOrDefault()?.Value;
        if (id is null)
        {
            throw new InvalidOperationException("El WinRM no devolvió un CommandId al lanzar el comando.");
        }

        return id;
    }

    public sealed record ReceiveChunk(byte[] Stdout, byte[] Stderr, bool Done, int? ExitCode);

    /// <summary>
    /// Lo que devuelve un <c>Receive</c>: los trozos que hayan salido y, si el
    /// comando ha terminado, su código de salida. Se repite el <c>Receive</c>
    /// mientras <see cref="ReceiveChunk.Done"/> sea falso.
    /// </summary>
    public static ReceiveChunk ReadReceive(string xml)
    {
        var doc = XDocument.Parse(xml);

        // A single Receive may carry several Stream elements per name; their bytes are
        // concatenated in document order, and the caller decodes the whole output once, so a
        // character split between two chunks stays whole. Empty elements are skipped because they
        // only mark stream end.
        byte[] Stream(string name) => doc.Descendants(Rsp + "Stream")
            .Where(i => (string?)i.Attribute("Name") == name && !string.IsNullOrEmpty(i.Value))
            .SelectMany(l => Convert.FromBase64String(l.Value)).ToArray();

        var state = doc.Descendants(Rsp + "CommandState").FirstOrDefault();
        // Any state other than Done, or a missing CommandState, counts as still running.
        bool done = (string?)state?.Attribute("State") == DoneState;
        // ExitCode may be present only once the command is done; int.Parse throws if it is not an
        // integer.
        string? rawExit = state?.Element(Rsp + "ExitCode")?.Value;

        return new ReceiveChunk(
            Stdout: Stream("stdout"),
            Stderr: Stream("stderr"),
            Done: done,
            ExitCode: rawExit is null ? null : int.Parse(rawExit, CultureInfo.InvariantCulture));
    }

    /// <summary>El texto de un <c>s:Fault</c>, o <c>null</c> si la respuesta no lo es.</summary>
    public static string? ReadFaultReason(string xml)
    {
        // Empty or whitespace bodies return null instead of throwing, so this can be called on any
        // HTTP error response.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            // El primer Text (SOAP 1.2) dentro del primer Fault.
            var fault = XDocument.Parse(xml).Descendants(S + "Fault").FirstOrDefault();
            // Null both when the response is not a fault and when the fault has no Text.
            return fault?.Descendants(S + "Text").FirstOrDefault()?.Value;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    private static string Envelope(
        Uri to,
        string action,
        TimeSpan operationTimeout,
        (string Name, string Value)[]? selectors = null,
        (string Name, string Value)[]? options = null,
        XElement? body = null)
    {
        // Every message gets a fresh MessageID. OperationTimeout uses ISO 8601 seconds with
        // invariant culture, e.g. 90 s becomes "PT90.000S".
        var header = new XElement(S + "Header",
            new XElement(Wsa + "To", to.ToString()),
            new XElement(W + "ResourceURI", new XAttribute(S + "mustUnderstand", "true"), ShellUri),
            new XElement(Wsa + "ReplyTo",
                new XElement(Wsa + "Address",
                    new XAttribute(S + "mustUnderstand", "true"),
                    "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous")),
            new XElement(Wsa + "Action", new XAttribute(S + "mustUnderstand", "true"), action),
            new XElement(W + "MaxEnvelopeSize", new XAttribute(S + "mustUnderstand", "true"), "512000"),
            new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid().ToString("D").ToUpperInvariant()),
            new XElement(W + "Locale", new XAttribute(XNamespace.Xml + "lang", "en-US"),
                new XAttribute(S + "mustUnderstand", "false")),
            new XElement(W + "OperationTimeout", "PT" + operationTimeout.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "S"));

        // SelectorSet and OptionSet are left out entirely when empty, since an empty set is not
        // the same as no set.
        if (selectors is not null && selectors.Length > 0)
        {
            header.Add(new XElement(W + "SelectorSet",
                selectors.Select(s => new XElement(W + "Selector", new XAttribute("Name", s.Name), s.Value))));
        }

        if (options is not null && options.Length > 0)
        {
            header.Add(new XElement(W + "OptionSet",
                options.Select(o => new XElement(W + "Option", new XAttribute("Name", o.Name), o.Value))));
        }

        var envelope = new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "wsa", Wsa.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "rsp", Rsp.NamespaceName),
            header,
            new XElement(S + "Body", body));

        // Serialized without indentation so no whitespace is added to the element text.
        return new XDocument(envelope).ToString(SaveOptions.DisableFormatting);
    }
}
