using System;

namespace Agent.Installers.Fortinet;

/// <summary>Datos de conexión a un FortiGate, guardados en el baúl bajo <c>fortigate-conn:{sitio}</c>.</summary>
/// <param name="Host">La dirección del FortiGate, ej. "192.168.0.1:9443".</param>
/// <param name="ApiToken">El token de API con el que se autentican las llamadas.</param>
/// <param name="Vdom">El VDOM a usar. <c>null</c> usa el ámbito global.</param>
/// <param name="Consumer">El consumidor del certificado: qué ruta de la API lo cambia.</param>
/// <param name="ManagementCertThumbprint">La huella del certificado con el que se llega a la API.</param>
/// <param name="Vip">El VIP a leer en vez de los certificados de la interfaz.</param>
public sealed record FortiGateConnection(
    string Host,
    string ApiToken,
    string Vdom = null,
    string Consumer = null,
    string ManagementCertThumbprint = null,
    string Vip = null)
{
    /// <summary>La parte de la consulta que elige el VDOM: <c>scope=vdom&amp;vdom=NOMBRE</c>, o bien <c>scope=global</c> cuando
    /// el consumidor es global o no hay VDOM.</summary>
    public string ScopeQuery(FortiGateConsumidor consumidor = null)
        => consumidor?.EsGlobal == true || string.IsNullOrWhiteSpace(Vdom)
            ? "scope=global"
            : $"scope=vdom&vdom={Uri.EscapeDataString(Vdom)}";

    /// <summary>El scope de un consumidor.</summary>
    /// <param name="consumidor">El consumidor al que se le da el scope. Tiene precedencia sobre el <see cref="Vdom"/> de la conexión.</param>
    /// <returns><c>global</c> o <c>vdom</c>.</returns>
    public string Scope(FortiGateConsumidor consumidor = null)
        => consumidor?.EsGlobal == true || string.IsNullOrWhiteSpace(Vdom) ? "global" : "vdom";
}
