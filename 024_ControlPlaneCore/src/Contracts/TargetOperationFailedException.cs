using System;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Un obstáculo publicable de una operación: lleva el token que se le muestra al operador.
/// </summary>
public sealed class TargetOperationFailedException : InvalidOperationException
{
    /// <summary>
    /// The message is for logs. Only the token is published, and the token is stored untouched
    /// here; any trimming happens when it is read.
    /// </summary>
    public TargetOperationFailedException(string publishedToken, string message, Exception? inner = null)
        : base(message, inner)
    {
        _publishedToken = publishedToken;
    }

    /// <summary>Largo máximo del token publicado.</summary>
    public const int MaxPublishedLength = 400;

    /// <summary>Token que se le publica al operador; si es demasiado largo se recorta y se marca con "…".</summary>
    public string Published
    {
        get
        {
            // Tokens up to 400 characters are returned whole.
            if (_publishedToken.Length <= MaxPublishedLength) return _publishedToken;
            // The first 399 characters plus the single-character "…" make the result exactly 400
            // long.
            return _publishedToken[..(MaxPublishedLength - 1)] + "…";
        }
    }

    /// <summary>Token publicado, sin recortar.</summary>
    private readonly string _publishedToken;

    /// <summary>True cuando el rechazo vino del equipo o servicio de destino.</summary>
    public bool ElEquipoLoRechazo { get; init; }
}
