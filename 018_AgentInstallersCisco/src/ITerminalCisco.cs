namespace Agent.Installers.Cisco;

/// <summary>Manda texto a la terminal.</summary>
public interface ITerminalCisco
{
    /// <summary>
    /// Writes texto as given, and callers add their own "\n" at the end of each line.
    /// </summary>
    void Escribir(string texto);
}
