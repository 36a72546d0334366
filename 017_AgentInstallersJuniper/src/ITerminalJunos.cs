namespace Agent.Installers.Juniper;

/// <summary>
/// La terminal de la CLI del Junos sobre la que lee <see cref="JuniperLectura"/>: escribe órdenes, lee lo
/// que contesta el equipo y espera, con su propio reloj.
/// </summary>
public interface ITerminalJunos
{
    /// <summary>La hora actual, para medir los techos de espera.</summary>
    DateTime Ahora { get; }

    /// <summary>Espera los milisegundos dados.</summary>
    void Esperar(int ms);

    /// <summary>Lo que haya para leer en este momento; vacío si no hay nada.</summary>
    string Leer();

    /// <summary>Manda la orden como una línea entera (las órdenes vienen sin salto de línea).</summary>
    void Escribir(string comando);
}
