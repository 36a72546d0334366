using Agent.Enrollment;
using Agent.Services;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    if (await AgentCommandLine.TryRunAsync(args, stop.Token)) return Environment.ExitCode;
    // No typed command: the service, until Ctrl+C or the host's stop signal.
    await AgentService.RunAsync(args, stop.Token);
    return 0;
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
