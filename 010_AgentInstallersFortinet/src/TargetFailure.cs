using ControlPlane.Core.Contracts;

namespace Agent.Installers.Fortinet;

/// <summary>
/// Los rechazos de una CA que el instalador reintenta. <see cref="FortiGateClient"/> publica el mismo
/// token para el rechazo con el código -324 y para el que no trae código.
/// </summary>
public static class TargetFailure
{
    public const string CaRechazada = TargetFailureTokens.CaRechazadaPorFortiGate;
    public const string CaSinCodigo = TargetFailureTokens.CaRechazadaPorFortiGate;
}
