using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Web.Administration;

namespace Agent.Installers.Iis;

/// <summary>Trata de no pasarse de la raya en las entradas que no son suyas.</summary>
public static class BindingsDeIis
{
    /// <summary>Si la entrada propia ya usa SNI o hay una vecina con nombre sin SNI en todas las direcciones del puerto.</summary>
    public static bool ConSni(IReadOnlyList<IisHttpsBinding> todos, string sitio, string hostname, int port)
    {
        // True when the own binding already uses SNI, or a named non-SNI neighbour holds all
        // addresses on the same port. For example, own "a" and neighbour "b" on *:443 without SNI
        // gives true.
        return todos.Any(x => EsElDeEsteNombre(x, sitio, hostname, port) && x.Sni)
            || todos.Any(x => EsVecinoConNombreSinSni(x, sitio, hostname, port));
    }

    /// <summary>La vecina con nombre que comparte la entrada de la propia. <c>null</c> si no hay propia, usa SNI o no tiene dirección.</summary>
    public static IisHttpsBinding? ElVecinoQueComparte(IReadOnlyList<IisHttpsBinding> todos, string sitio, string hostname, int port)
    {
        var propio = ElPropio(todos, sitio, hostname, port);
        // A SNI binding, or one with a null address, shares no IP:port entry with anyone, so there
        // is no neighbour to report.
        if (propio is null || propio.Sni || propio.Direccion is null)
            return null;

        return todos.FirstOrDefault(x => x.Direccion is not null
            && x.Port == port
            && !x.Sni
            && !string.IsNullOrEmpty(x.Host)
            && !EsElDeEsteNombre(x, sitio, hostname, port)
            && MismaEntrada(x.Direccion, propio.Direccion));
    }

    /// <summary>La entrada de este nombre en este sitio. <c>null</c> si no está.</summary>
    public static IisHttpsBinding? ElPropio(IReadOnlyList<IisHttpsBinding> todos, string sitio, string hostname, int port)
        => todos.FirstOrDefault(x => EsElDeEsteNombre(x, sitio, hostname, port));

    /// <summary>La entrada que va a tomar la instalación y hay que guardar para poder volverla a enlazar.</summary>
    /// <remarks>En SNI no se guarda: se instala enlazada al nombre, no a ella. Si ya hay una propia tampoco.</remarks>
    public static IisHttpsBinding? LaEntradaQueToma(IReadOnlyList<IisHttpsBinding> antes, string sitio, string hostname, int port, bool sni)
    {
        // With SNI the certificate hangs off the name, and an existing own binding is updated in
        // place, so in both cases no foreign entry is taken over.
        if (sni || ElPropio(antes, sitio, hostname, port) is not null)
            return null;

        // The first match wins. SePuedeVolverAEnlazar also requires a thumbprint and an
        // all-addresses binding, so an entry bound to a concrete IP is never saved for rebinding.
        return antes.FirstOrDefault(x => x.Port == port
            && !x.Sni
            && x.Direccion is not null
            && !EsElDeEsteNombre(x, sitio, hostname, port)
            && SePuedeVolverAEnlazar(x));
    }

    /// <summary>Si ha quedado tal como estaba: la misma entrada, con el mismo SNI y la misma huella.</summary>
    public static bool EstaComoEstaba(IReadOnlyList<IisHttpsBinding> ahora, IisHttpsBinding antes)
    {
        var despues = ahora.FirstOrDefault(x => EsElMismo(x, antes));
        // A missing entry counts as changed. Thumbprints differing only in letter case count as
        // equal.
        return despues is not null && despues.Sni == antes.Sni && string.Equals(despues.Huella, antes.Huella, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La certificada que se ha movido.</summary>
    public static IisHttpsBinding? ElQueCambio(IReadOnlyList<IisHttpsBinding> antes, IReadOnlyList<IisHttpsBinding> despues, string sitio, string hostname, int port, bool sni)
        => LosQueCambiaron(antes, despues, sitio, hostname, port, sni).Select(x => x.Despues).FirstOrDefault();

    /// <summary>Las ajenas que han cambiado de certificado, con cómo estaban antes y cómo están después.</summary>
    /// <remarks>Puede haber dos de un mismo nombre, así que se empareja cada una a la suya y no se mira sólo el nombre.</remarks>
    public static IReadOnlyList<(IisHttpsBinding Antes, IisHttpsBinding Despues)> LosQueCambiaron(IReadOnlyList<IisHttpsBinding> antes, IReadOnlyList<IisHttpsBinding> despues, string sitio, string hostname, int port, bool sni)
    {
        var cambiadas = new List<(IisHttpsBinding Antes, IisHttpsBinding Despues)>();
        // Without SNI, only named neighbours are compared. Unnamed ones on the port are skipped
        // here, and any without a thumbprint are skipped in both modes.
        foreach (var previo in antes.Where(x => x.Port == port && x.Huella is not null && !EsElDeEsteNombre(x, sitio, hostname, port) && (sni || !string.IsNullOrEmpty(x.Host))))
        {
            // The pairing uses EsElMismo, which ignores the thumbprint, so the same entry is found
            // even after its certificate changed. An entry that vanished afterwards is not
            // reported.
            var igual = despues.FirstOrDefault(x => EsElMismo(x, previo));
            if (igual is not null && !string.Equals(igual.Huella, previo.Huella, StringComparison.OrdinalIgnoreCase))
                cambiadas.Add((previo, igual));
        }
        return cambiadas;
    }

    /// <summary>La propia si no ha quedado como estaba; si no, la primera ajena certificada que no ha vuelto a su estado.</summary>
    public static IisHttpsBinding? ElQueNoVolvio(IReadOnlyList<IisHttpsBinding> antes, IReadOnlyList<IisHttpsBinding> ahora, string sitio, string hostname, int port, bool sni)
    {
        var propiaAntes = antes.FirstOrDefault(x => EsElDeEsteNombre(x, sitio, hostname, port));
        var propiaAhora = ahora.FirstOrDefault(x => EsElDeEsteNombre(x, sitio, hostname, port));
        // The own binding has not returned if it appeared where there was none, disappeared, or
        // changed SNI or thumbprint. Thumbprints are compared ignoring case.
        if (propiaAntes is null ? propiaAhora is not null : (propiaAhora is null || propiaAhora.Sni != propiaAntes.Sni || !string.Equals(propiaAhora.Huella, propiaAntes.Huella, StringComparison.OrdinalIgnoreCase)))
            return propiaAhora ?? propiaAntes;

        // A foreign binding that no longer exists also counts as not restored, because
        // EstaComoEstaba returns false when it finds no match.
        return antes.FirstOrDefault(x => x.Port == port && x.Huella is not null && !EsElDeEsteNombre(x, sitio, hostname, port) && !EstaComoEstaba(ahora, x));
    }

    /// <summary>Una entrada es volvible si tiene certificado y está enlazada a todas las direcciones.</summary>
    public static bool SePuedeVolverAEnlazar(IisHttpsBinding binding) => binding.Huella is not null && EsDeTodasLasDirecciones(binding.Direccion);

    /// <summary>
    /// Identity is site, host, port and address, ignoring case. The thumbprint is left out on
    /// purpose so the before and after states of one entry pair up.
    /// </summary>
    private static bool EsElMismo(IisHttpsBinding x, IisHttpsBinding y)
        => string.Equals(x.SiteName, y.SiteName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Host, y.Host, StringComparison.OrdinalIgnoreCase)
            && x.Port == y.Port
            && string.Equals(x.Direccion, y.Direccion, StringComparison.OrdinalIgnoreCase);

    private static bool EsVecinoConNombreSinSni(IisHttpsBinding x, string sitio, string hostname, int port)
        => x.Port == port && !x.Sni && EsDeTodasLasDirecciones(x.Direccion) && !string.IsNullOrEmpty(x.Host) && !EsElDeEsteNombre(x, sitio, hostname, port);

    private static bool EsElDeEsteNombre(IisHttpsBinding x, string sitio, string hostname, int port)
        => x.Port == port && string.Equals(x.SiteName, sitio, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase);

    private static bool EsDeTodasLasDirecciones(string? direccion) => direccion is null or "" or "*" or "0.0.0.0" or "::";

    /// <summary>Coinciden si son la misma dirección o si las dos son de todas las direcciones.</summary>
    private static bool MismaEntrada(string una, string otra)
        => EsDeTodasLasDirecciones(una) ? EsDeTodasLasDirecciones(otra) : string.Equals(una, otra, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Una entrada HTTPS de un sitio de IIS, con la huella del certificado que sirve.</summary>
public sealed record IisHttpsBinding(string SiteName, string Host, int Port, bool Sni = false, string? Direccion = null, string? Huella = null);

/// <summary>Cómo llegar a IIS en un destino.</summary>
public sealed record IisConnection
{
    /// <summary>Dónde queda el contenido.</summary>
    public string WebrootPath { get; init; }

    /// <summary>El sitio bajo el que cuelga, si no es el nombre de la estación.</summary>
    public string? IisSite { get; init; }

    /// <summary>Contra qué sitio se actúa: el que se haya declarado, si no la propia estación.</summary>
    public string SitioDeIis(string nombreDeLaEstacion)
        => string.IsNullOrWhiteSpace(IisSite) ? nombreDeLaEstacion : IisSite.Trim();

    /// <summary>Cómo se ejecuta: local o por WsMan. Si falta, se deduce del resto de campos.</summary>
    public string? ExecutionMode { get; init; }

    /// <summary>Host de administración, distinto del Hostname: ése es el endpoint TLS que se verifica.</summary>
    public string? ManagementHost { get; init; }

    public string? ManagementPort { get; init; }

    public string? WinRmUsername { get; init; }

    public string? WinRmPassword { get; init; }

    public string? WinRmCertificateThumbprint { get; init; }

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Modo de ejecución declarado, o deducido.</summary>
    /// <remarks>Si no se declara modo: WsMan si hay host de administración, si no local.</remarks>
    public IisExecutionMode ResolvedExecutionMode => ExecutionMode is null or ""
        ? (string.IsNullOrWhiteSpace(ManagementHost) ? IisExecutionMode.Local : IisExecutionMode.WsMan)
        : string.Equals(ExecutionMode, "Local", StringComparison.OrdinalIgnoreCase) ? IisExecutionMode.Local
        : string.Equals(ExecutionMode, "WsMan", StringComparison.OrdinalIgnoreCase) ? IisExecutionMode.WsMan
        : throw new InvalidOperationException($"Modo de ejecución '{ExecutionMode}' desconocido para este destino IIS. Los valores admitidos son 'Local' y 'WsMan'.");

    /// <summary>Endpoint WS-Management de este destino.</summary>
    /// <remarks>No se usa el Hostname del destino: el host de gestión va aparte.</remarks>
    public ControlPlane.Core.Contracts.WsManEndpoint ToWsManEndpoint()
    {
        // The checks run in this order, so the first missing field is the one reported. The
        // password uses IsNullOrEmpty and is passed untrimmed, so a whitespace password is
        // accepted as is.
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException("El destino IIS declara modo WsMan pero no tiene host de administración. No se usa el Hostname del destino: ése es el endpoint TLS que se verifica y puede ser otro servidor.");
        if (string.IsNullOrWhiteSpace(WinRmUsername))
            throw new InvalidOperationException("El destino IIS declara modo WsMan pero no tiene usuario de administración.");
        if (string.IsNullOrEmpty(WinRmPassword))
            throw new InvalidOperationException("El destino IIS declara modo WsMan pero no tiene contraseña de administración.");

        // A missing or non-numeric port becomes null and is left to the executor's default. For
        // example, "5986" gives 5986 and "abc" gives null.
        return new(
            ManagementHost.Trim(),
            int.TryParse(ManagementPort, out var port) ? port : null,
            WinRmUsername.Trim(),
            WinRmPassword,
            WinRmCertificateThumbprint);
    }

    /// <summary>
    /// Null or blank JSON gives null rather than throwing. Property names are matched ignoring
    /// case.
    /// </summary>
    public static IisConnection? FromVaultJson(string? json)
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<IisConnection>(json, Options);
}

/// <summary>IIS resuelto contra el ordenador local, en este mismo proceso, sin endpoint ni credenciales.</summary>
public sealed class LocalIisOpsFactory : IIisOpsFactory
{
    private readonly IIisBindingEnumerator _iis;

    public LocalIisOpsFactory(IIisBindingEnumerator iis) => _iis = iis;

    public Task<IIisOps> OpenAsync(IisConnection connection, CancellationToken ct)
        => Task.FromResult<IIisOps>(new LocalIisOps(_iis));

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        // Cancellation is only checked before the synchronous call, not during it.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.GetServedThumbprint(host, port));
    }
}

/// <summary>Abre IIS según el modo del destino: local o por WsMan.</summary>
public sealed class IisOpsFactory : IIisOpsFactory
{
    private readonly IIisBindingEnumerator _iis;
    private readonly ControlPlane.Core.Contracts.IWsManExecutorFactory _wsman;

    public IisOpsFactory(IIisBindingEnumerator iis, ControlPlane.Core.Contracts.IWsManExecutorFactory wsman)
    {
        _iis = iis;
        _wsman = wsman;
    }

    public async Task<IIisOps> OpenAsync(IisConnection connection, CancellationToken ct)
    {
        // Local mode returns before ToWsManEndpoint, so missing WinRM fields never throw here. An
        // unknown ExecutionMode still throws from ResolvedExecutionMode.
        if (connection.ResolvedExecutionMode == IisExecutionMode.Local)
            return new LocalIisOps(_iis);

        // The session is opened once per OpenAsync and handed to WsManIisOps.
        var sesion = await _wsman.ConnectAsync(connection.ToWsManEndpoint(), ct);
        return new WsManIisOps(sesion);
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        // The served thumbprint is always read through the local enumerator, whatever the target's
        // execution mode.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.GetServedThumbprint(host, port));
    }
}
