namespace Agent.Installers.CheckPoint;

/// <summary>Cómo terminó (o no) una tarea de la Management API (<c>show-task</c>).</summary>
public enum EstadoDeTarea
{
    /// <summary><c>succeeded</c> (también con avisos).</summary>
    Exitosa,

    /// <summary><c>partially succeeded</c>: entró en algunos miembros y no en todos.</summary>
    Parcial,

    /// <summary><c>failed</c>, o un estado que no se reconoce.</summary>
    Fallida,

    /// <summary><c>in progress</c>: se sigue sondeando.</summary>
    EnCurso,
}
