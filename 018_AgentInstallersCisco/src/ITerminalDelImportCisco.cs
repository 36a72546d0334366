using System;

namespace Agent.Installers.Cisco;

/// <summary>
/// Terminal del import: escribe líneas, lee lo que contesta el equipo y espera.
/// </summary>
public interface ITerminalDelImportCisco : ITerminalCisco
{
    /// <summary>Escribe una línea.</summary>
    void EscribirLinea(string linea);

    /// <summary>Lo que haya para leer en este momento.</summary>
    string Leer();

    /// <summary>Espera los milisegundos dados.</summary>
    void Esperar(int ms);

    /// <summary>La hora actual, para medir la espera.</summary>
    DateTime Ahora { get; }
}
