using System.Collections.Generic;
using System.Text.Json;

namespace ControlPlane.Core.Contracts;

/// <summary>Un montaje del contenedor, del lado Docker: el bind del host o el
/// volumen nombrado a una ruta adentro.</summary>
public sealed record MontajeDocker(string Tipo, string Origen, string Destino);

/// <summary>Lo inspeccionado de un contenedor: si corre, sus montajes y si está
/// en pausa.</summary>
public sealed record ContenedorInspeccionado(bool Corriendo, IReadOnlyList<MontajeDocker> Montajes) {
    /// <summary>
    /// Set apart from the positional fields, so it defaults to false when not given.
    /// </summary>
    public bool EnPausa { get; init; }
}
