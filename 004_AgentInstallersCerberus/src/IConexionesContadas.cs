namespace Agent.Installers.Cerberus;

/// <summary>Cuántas conexiones de sonda lleva abiertas Orbit contra el Cerberus de una conexión.</summary>
public interface IConexionesContadas
{
    int ConexionesAbiertas(CerberusConnection conexion);
}
