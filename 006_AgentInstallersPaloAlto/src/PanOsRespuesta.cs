using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Agent.Installers.PaloAlto;

/// <summary>Lectura de las respuestas de la XML API de PAN-OS: el id del job
/// que encola el commit, el estado de un job, el mensaje de error y la
/// detección del auto-commit de arranque sin terminar.</summary>
public static class PanOsRespuesta
{
    /// <summary>El id del job que trae la respuesta, o null si no hay job o el
    /// XML es inválido (una <see cref="XmlException"/> se trata como "sin
    /// job").</summary>
    public static string? IdDelJob(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            // The first <job> anywhere in the document is taken and trimmed; a whitespace-only
            // value counts as no job.
            var job = XDocument.Parse(xml).Descendants("job").FirstOrDefault()?.Value?.Trim();
            return string.IsNullOrWhiteSpace(job) ? null : job;
        }
        catch (XmlException) { return null; }
    }

    /// <summary>El estado de un job a partir de la respuesta de
    /// <c>show jobs id=…</c> (<see cref="PanOsJob"/>). Cualquier respuesta sin
    /// job legible —XML malformado o el elemento ausente— es <c>PEND</c>: un
    /// body inválido nunca se lee como éxito.</summary>
    public static PanOsJob Job(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return new("PEND", null);
        try
        {
            var job = XDocument.Parse(xml).Descendants("job").FirstOrDefault();
            if (job is null) return new("PEND", null);
            var status = job.Element("status")?.Value?.Trim();
            var result = job.Element("result")?.Value?.Trim();
            // A present but blank status is PEND; any other status text is passed on as the device
            // wrote it, without normalising case.
            return new(string.IsNullOrWhiteSpace(status) ? "PEND" : status, result);
        }
        catch (XmlException) { return new("PEND", null); }
    }

    /// <summary>Los <c>&lt;line&gt;</c> de los bloques <c>&lt;msg&gt;</c>, y el
    /// texto de los <c>&lt;msg&gt;</c> sin <c>&lt;line&gt;</c>, saneados, unidos
    /// en una línea y acotados a <see cref="LargoDelMensaje"/> caracteres.
    /// Devuelve null sin líneas o sin XML válido.</summary>
    public static string? MensajeDeError(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var messages = XDocument.Parse(xml).Descendants("msg").ToList();
            if (messages.Count == 0) return null;
            var lines = messages
                .SelectMany(m => m.Descendants("line").Where(l => !l.HasElements).Select(l => l.Value))
                .Concat(messages.Where(m => !m.Descendants("line").Any()).Select(m => m.Value))
                .Select(Saneado)
                .Where(l => l.Length > 0)
                .ToList();
            if (lines.Count == 0) return null;
            var msg = string.Join(" · ", lines);
            // A 450-character message becomes its first 299 characters plus "…", exactly 300
            // characters.
            return msg.Length <= LargoDelMensaje ? msg : msg[..299] + "…";
        }
        catch (XmlException) { return null; }
    }

    /// <summary>Si el mensaje de error indica que el auto-commit de arranque
    /// aún no terminó. Mira solo el texto del mensaje, sin distinguir
    /// mayúsculas.</summary>
    public static bool AutoCommitSinTerminar(string? xml)
    {
        var mensaje = MensajeDeError(xml);
        // The match runs on the sanitised message, so line breaks between the words have already
        // become single spaces.
        return mensaje is not null && AutoCommit.IsMatch(mensaje);
    }

    private static readonly Regex AutoCommit = new(@"auto-commit\s+not\s+yet\s+finished", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Largo máximo de <see cref="MensajeDeError"/>.</summary>
    public const int LargoDelMensaje = 300;

    /// <summary>Texto proveniente del equipo antes de llegar al diagnóstico:
    /// cambia los caracteres de control por espacios, colapsa los espacios
    /// repetidos y recorta los extremos.</summary>
    public static string Saneado(string texto) =>
        string.Join(' ', new string(texto.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
