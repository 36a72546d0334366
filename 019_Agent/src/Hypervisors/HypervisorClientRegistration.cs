using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Hypervisors;

/// <summary>
/// Registro de los clientes de descubrimiento de máquinas virtuales según la rama del Agente.
/// <para>
/// VMware y Citrix se registran en las dos ramas; <b>Hyper-V lo abre la rama de Windows con
/// los módulos del sistema y la de Linux por WS-Man</b>.
/// </para>
/// </summary>
public static class HypervisorClientRegistration
{
    /// <param name="esWindows">
    /// La rama que se registra. Un parámetro explícito permite, en pruebas, ejercitar las dos
    /// ramas sobre la misma máquina (donde <c>RuntimeInformation</c> daría siempre la misma).
    /// </param>
    public static IServiceCollection AddHypervisorClients(
        this IServiceCollection services,
        bool esWindows)
    {
        // Every client is registered under the same interface, so consumers resolving
        // IEnumerable<IHypervisorClient> get all three.
        services.AddSingleton<IHypervisorClient, VmwareVsphereClient>();
        // En Windows, Hyper-V con los cmdlets locales; fuera de Windows, por WS-Man.
        if (esWindows)
        {
            // Exactly one Hyper-V client per branch; registering both would give two clients with
            // the same TypeCode.
            services.AddSingleton<IHypervisorClient, HyperVClient>();
        }
        else
        {
            services.AddSingleton<IHypervisorClient, HyperVWinRmClient>();
        }
        services.AddSingleton<IHypervisorClient, CitrixXenClient>();
        return services;
    }
}
