namespace ControlPlane.Core.Contracts;

/// <summary>El vault del agente tal como lo ve un plugin: solo lectura, por préstamo.</summary>
public interface IPluginVault
{
    ISecretLease Lease { get; }
}

/// <summary>Lee un secreto del vault por su clave (el nombre o la referencia guardada).</summary>
public interface ISecretLease
{
    Task<string> ReadAsync(string key, CancellationToken ct);
}
