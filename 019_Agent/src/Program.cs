using Agent.Enrollment;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    if (await AgentCommandLine.TryRunAsync(args, stop.Token)) return Environment.ExitCode;
}
catch (ArgumentException ex)
{
    // A typed command the parser refused: usage error.
    Console.Error.WriteLine($"clm-agent: {ex.Message}");
    return 2;
}
catch (Exception ex) when (ex is not OperationCanceledException)
{
    Console.Error.WriteLine($"clm-agent: {ex.Message}");
    return 1;
}
Console.Error.WriteLine("clm-agent: el modo servicio todavía no está disponible en esta versión; usá clm-agent --help para los comandos.");
return 1;
