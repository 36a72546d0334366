namespace Agent.Installers.Juniper;

using System;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

using ControlPlane.Core.Contracts;

/// <summary>
/// Se mandan los comandos y se leen los retornos hasta que el prompt vuelve: por consola no
/// hay código de salida, así que el prompt es la regla que dice cuándo terminó cada comando.
/// El prompt de la CLI es <c>usuario&gt;</c> o <c>usuario@equipo&gt;</c> en modo operacional
/// y termina en <c>#</c> en modo configuración.
/// </summary>
public static class JuniperLectura
{
    /// <summary>
    /// El corte entre una lectura y la siguiente: SSH no manda fin de salida, así que la
    /// respuesta se da por completa cuando el terminal del equipo se calla este tiempo.
    /// </summary>
    public const int SilencioMs = 700;

    /// <summary>Lo que se espera la respuesta de un comando.</summary>
    public const int TechoMs = 60_000;

    /// <summary>Lo que se espera el primer prompt tras abrir la sesión.</summary>
    public const int TechoDelSaludoMs = 10_000;

    /// <summary>
    /// La entrada a la CLI del Junos: espera a que el terminal se calle con un prompt de la
    /// CLI en la última línea, repetido una vez por el saludo y una por cada orden del
    /// preámbulo, y devuelve ese prompt. root entra al shell del sistema y no a la CLI, así
    /// que ahí el prompt no se reconoce.
    /// </summary>
    /// <exception cref="TargetOperationFailedException"/>
    public static string Entrar(ITerminalJunos terminal, string host, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(terminal);

        var saludo = new StringBuilder();
        // The deadline is taken from the terminal's clock, not the wall clock, so the wait runs on
        // whatever time the terminal gives.
        var deadline = terminal.Ahora.AddMilliseconds(TechoDelSaludoMs);
        while (terminal.Ahora < deadline)
        {
            ct.ThrowIfCancellationRequested();
            terminal.Esperar(SilencioMs);
            var lote = terminal.Leer();
            saludo.Append(lote);

            var todo = saludo.ToString();
            // The prompt is only checked after a read that brought nothing, so a prompt inside a
            // still-moving stream is not taken as the end.
            if (lote.Length == 0)
            {
                var prompt = PromptDeLaUltimaLinea(todo);
                // The greeting prompt plus one echo per preamble order must have been seen; with
                // three orders that is at least four prompts.
                if (prompt is not null
                    && DelPrompt(prompt).Matches(todo).Count >= 1 + JuniperComandos.PreambuloDeSesion().Length)
                    return prompt;
            }
        }

        throw new TargetOperationFailedException("juniper-cli-prompt-not-recognized",
            $"El Junos '{host}' no terminó el saludo en un prompt de la CLI (usuario> o usuario@equipo>) en {TechoDelSaludoMs / 1000} s, " +
            "así que no se puede saber cuándo contesta cada comando. root entra " +
            "al shell del sistema y no a la CLI: hace falta una cuenta propia para Orbit. No se mandó " +
            "ningún comando. Lo último que escribió: " + JuniperCliClient.Recortar(UltimaLinea(saludo.ToString())));
    }

    /// <summary>
    /// Manda los comandos y devuelve todos los retornos juntos: se lee hasta que la última
    /// línea es el prompt y aparece al menos una vez por comando, o hasta el techo.
    /// </summary>
    /// <exception cref="TargetOperationFailedException"/>
    public static string Ejecutar(ITerminalJunos terminal, string prompt, CancellationToken ct, params string[] comandos)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentException.ThrowIfNullOrEmpty(prompt);

        // All commands are sent before reading, so their outputs come back as one combined text.
        foreach (var comando in comandos)
        {
            terminal.Escribir(comando);
        }

        var delPrompt = DelPrompt(prompt);
        var salida = new StringBuilder();
        var deadline = terminal.Ahora.AddMilliseconds(TechoMs);
        // Reaching the ceiling is not an error: whatever was read so far is returned, and callers
        // judge it by its content.
        while (terminal.Ahora < deadline)
        {
            ct.ThrowIfCancellationRequested();
            terminal.Esperar(SilencioMs);
            salida.Append(terminal.Leer());
            if (VolvioElPrompt(salida.ToString(), prompt, delPrompt, comandos.Length))
                break;
        }

        return salida.ToString();
    }

    /// <summary>La última línea no vacía de la salida.</summary>
    private static string UltimaLinea(string salida)
    {
        var renglones = salida.TrimEnd().Split('\n');
        // After TrimEnd a blank output still yields one empty line, so this never fails on an
        // empty input.
        return renglones[^1].Trim();
    }

    /// <summary>
    /// Las apariciones de ese prompt, en modo operacional o de configuración.
    /// </summary>
    private static Regex DelPrompt(string prompt)
        => new(@"(?<![^\s])" + Regex.Escape(prompt) + @"[>#]");

    /// <summary>
    /// Si la última línea es el prompt y apareció al menos una vez por comando mandado.
    /// </summary>
    private static bool VolvioElPrompt(string salida, string prompt, Regex delPrompt, int comandos)
    {
        if (PromptDeLaUltimaLinea(salida) != prompt)
            return false;
        // A call with no commands still waits for at least one prompt.
        return delPrompt.Matches(salida).Count >= Math.Max(comandos, 1);
    }

    /// <summary>
    /// El prompt de la CLI (<c>usuario</c> o <c>usuario@equipo</c>) si la última línea es
    /// sólo eso seguido de <c>&gt;</c> o <c>#</c>; si no, <c>null</c>.
    /// </summary>
    private static string? PromptDeLaUltimaLinea(string salida)
    {
        var match = PromptSolo.Match(UltimaLinea(salida));
        return match.Success ? match.Groups["prompt"].Value : null;
    }

    private static readonly Regex PromptSolo =
        new(@"^(?<prompt>[\w.-]+(?:@[\w.-]+)?)[>#]$", RegexOptions.Compiled);
}
