namespace Agent.Installers.Iis;

/// <summary>
/// Cómo se opera el IIS de un servidor: en el mismo equipo o en otro por PowerShell remoto.
/// </summary>
public enum IisExecutionMode
{
    /// <summary>IIS es la máquina donde corre el servidor. <see cref="LocalIisOps"/>.</summary>
    Local,

    /// <summary>
    /// IIS es otra máquina, recorrida por PowerShell remoto. <see cref="WsManIisOps"/>.
    /// </summary>
    WsMan,
}
