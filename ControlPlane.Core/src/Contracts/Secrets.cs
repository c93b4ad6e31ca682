namespace ControlPlane.Core.Contracts;

/// <summary>El vault de un plugin: sus lecturas pasan por el lease abierto para la operación en curso.</summary>
public interface IPluginVault
{
    ISecretLease Lease { get; }
}

public interface ISecretLease
{
    /// <summary>El texto del secreto; KeyNotFoundException cuando la referencia no existe.</summary>
    Task<string> ReadAsync(string reference, CancellationToken ct);
}

public interface ISecretStore
{
    /// <summary>El valor de la clave; KeyNotFoundException cuando no existe.</summary>
    Task<string> ResolveAsync(string key, CancellationToken ct);
}
