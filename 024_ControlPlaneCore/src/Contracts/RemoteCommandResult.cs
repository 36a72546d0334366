namespace ControlPlane.Core.Contracts;

/// <summary>
/// Lo que devuelve un comando corrido en un objetivo remoto: el código de salida, toda la
/// salida estándar y todo el stderr, separados. El código manda; la salida se lee sola cuando falla.
/// </summary>
public sealed record RemoteCommandResult(
    int ExitCode,
    string StandardOutput,
    string StandardError);
