using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Security;

/// <summary>
/// Abre un lease de secretos por operación sobre el destino. Es también el vault de los
/// instaladores: <see cref="Lease"/> es el lease más interno abierto en el flujo async en curso, así
/// que lo que un instalador lee pasa por el lease que el handler abrió para esa operación.
/// </summary>
public sealed class SecretLeaseBroker(ISecretStore store) : IPluginVault
{
    private readonly AsyncLocal<SecretLeaseHandle?> _actual = new();

    public SecretLeaseHandle Open(string targetType, string siteName, string operation, string? grantedRef = null)
    {
        var handle = new SecretLeaseHandle(this, _actual.Value, new TargetLease(store, targetType, siteName, grantedRef));
        _actual.Value = handle;
        return handle;
    }

    public ISecretLease Lease => _actual.Value?.Lease
        ?? throw new InvalidOperationException("No hay un lease de secretos abierto para esta operación.");

    internal void Close(SecretLeaseHandle handle)
    {
        if (ReferenceEquals(_actual.Value, handle)) _actual.Value = handle.Parent;
    }
}

/// <summary>Un lease abierto; al cerrarlo su lease deja de leer y vuelve a regir el anterior.</summary>
public sealed class SecretLeaseHandle : IDisposable
{
    private readonly SecretLeaseBroker _broker;
    private readonly TargetLease _lease;
    internal SecretLeaseHandle? Parent { get; }

    internal SecretLeaseHandle(SecretLeaseBroker broker, SecretLeaseHandle? parent, TargetLease lease)
    {
        _broker = broker;
        Parent = parent;
        _lease = lease;
    }

    public ISecretLease Lease => _lease;

    public void Dispose()
    {
        _lease.Disposed = true;
        _broker.Close(this);
    }
}

/// <summary>
/// Lee la referencia concedida y los registros de conexión de su tipo de destino,
/// <c>{tipo en minúsculas}-conn:{cualquier sitio}</c>: un despliegue llega a endpoints de otros sitios.
/// Nada más.
/// </summary>
internal sealed class TargetLease(ISecretStore store, string targetType, string siteName, string? grantedRef) : ISecretLease
{
    internal bool Disposed;

    public Task<string> ReadAsync(string reference, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        var delTipo = reference.StartsWith(targetType.ToLowerInvariant() + "-conn:", StringComparison.Ordinal);
        if (reference != grantedRef && !delTipo)
            throw new UnauthorizedAccessException($"El lease de '{targetType}' del sitio '{siteName}' no concede '{reference}'.");
        return store.ResolveAsync(reference, ct);
    }
}

/// <summary>
/// El almacén de secretos del agente: un archivo JSON de clave a valor. Un valor string es el
/// secreto; un objeto se lee como su texto JSON, así un registro de conexión se escribe como JSON.
/// </summary>
public sealed class FileSecretStore(string path) : ISecretStore
{
    public async Task<string> ResolveAsync(string key, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        using var doc = await JsonDocument.ParseAsync(file, cancellationToken: ct);
        if (!doc.RootElement.TryGetProperty(key, out var value))
            throw new KeyNotFoundException($"El vault no tiene la clave '{key}'.");
        return value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
    }
}
