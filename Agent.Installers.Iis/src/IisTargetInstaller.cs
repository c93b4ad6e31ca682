namespace Agent.Installers.Iis;

using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

/// <summary>
/// Instalador de destino IIS: las operaciones se abren con la fábrica según la
/// conexión guardada en la bóveda para el sitio; sin conexión guardada se usa
/// la predeterminada.
/// </summary>
public sealed class IisTargetInstaller : ITargetInstaller, IRollbackStateVerifier, IConnectionTester, ITargetEndpointEnumerator
{
    private readonly IIisOpsFactory _opsFactory;
    private readonly IPluginVault _vault;

    public IisTargetInstaller(IIisOpsFactory opsFactory, IPluginVault vault)
    {
        _opsFactory = opsFactory;
        _vault = vault;
    }

    /// <summary>Clave de la bóveda con la conexión del sitio.</summary>
    public static string VaultKey(string siteName) => "iis-conn:" + siteName;

    private async Task<IisConnection> ConnectionAsync(string siteName, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(siteName))
        {
            return new IisConnection();
        }

        try
        {
            var json = await _vault.Lease.ReadAsync(VaultKey(siteName), ct).ConfigureAwait(false);
            return IisConnection.FromVaultJson(json) ?? new IisConnection();
        }
        catch (KeyNotFoundException)
        {
            return new IisConnection();
        }
    }

    private async Task<IIisOps> AbrirAsync(string siteName, CancellationToken ct)
    {
        var connection = await ConnectionAsync(siteName, ct).ConfigureAwait(false);
        return await _opsFactory.OpenAsync(connection, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateEndpointsAsync(
        TargetEndpointQuery query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var ops = await AbrirAsync(query.SiteName, ct).ConfigureAwait(false);
        var bindings = await ops.EnumerateHttpsBindingsAsync(ct).ConfigureAwait(false);
        if (!bindings.Any(b => b.Port == query.Port
            && string.Equals(b.Host, query.Hostname, StringComparison.OrdinalIgnoreCase)))
        {
            // El host:puerto consultado no tiene binding HTTPS en este destino.
            return [];
        }

        var seen = new HashSet<(string Host, int Port)>(HostPortComparer.OrdinalIgnoreCaseOnHost);
        return bindings
            .Where(b => b.Host.Length > 0 && seen.Add((b.Host, b.Port)))
            .Select(b => new EnumeratedTargetEndpoint(b.SiteName, b.Host, b.Port))
            .ToList();
    }

    /// <summary>Discriminador de la referencia de backup.</summary>
    private const string BindingV1 = "iis-binding-v1:";

    public string TargetType => "iis";

    /// <summary>
    /// La referencia de backup lleva el prefijo "iis-binding-v1:" seguido de la
    /// huella del almacén enlazada o de "none"; además se guarda el SHA-256 del
    /// certificado anterior.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        await using var ops = await AbrirAsync(b.SiteName, ct).ConfigureAwait(false);
        var storeThumbprint = await ops.GetBoundThumbprintAsync(b.SiteName, b.Hostname, b.Port, ct).ConfigureAwait(false);
        var previous = storeThumbprint is null ? null : await ops.GetCertificateSha256Async(storeThumbprint, ct).ConfigureAwait(false);
        var reference = BindingV1 + (storeThumbprint ?? "none");
        return new InstallBackup(reference, previous);
    }

    /// <summary>
    /// Clave privada de la bóveda → PFX en memoria → ImportPfx en
    /// LocalMachine/My → Bind.
    /// </summary>
    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var password = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct).ConfigureAwait(false);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, password);
        var pfx = cert.Export(X509ContentType.Pfx, "");
        await using var ops = await AbrirAsync(b.SiteName, ct).ConfigureAwait(false);
        var thumbprint = await ops.ImportPfxAsync(pfx, "", ct).ConfigureAwait(false);
        await ops.BindAsync(b.SiteName, b.Hostname, b.Port, thumbprint, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// IIS aplica el binding al confirmar los cambios; no hace falta recarga.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Test de conexión: sin binding HTTPS basta con que el sitio exista; con
    /// binding, el endpoint TLS debe servir un certificado.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var ops = await AbrirAsync(target.SiteName, ct).ConfigureAwait(false);
            try
            {
                // Sin binding HTTPS: la gestión responde y se comprueba solo el sitio.
                if (await ops.GetBoundThumbprintAsync(target.SiteName, target.Hostname, target.Port, ct).ConfigureAwait(false) is null)
                {
                    return await ops.SiteExistsAsync(target.SiteName, ct).ConfigureAwait(false)
                        ? new ConnectionTestResult(true, "management-ok-no-https-binding", null, null)
                        : new ConnectionTestResult(false, "site-not-found", null, null);
                }

                var served = await _opsFactory.GetServedThumbprintAsync(target.Hostname, target.Port, ct).ConfigureAwait(false);
                return served is null
                    ? new ConnectionTestResult(false, "tls-endpoint-no-certificate", null, null)
                    : new ConnectionTestResult(true, "local-config-and-endpoint-ok", null, null);
            }
            finally
            {
                if (ops is not null)
                {
                    await ops.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        catch (WsManCertificateMismatchException)
        {
            return new(false, "winrm-thumbprint-mismatch", null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Agotó su propio límite interno, no el de quien llama.
            return new(false, "tls-endpoint-timeout", null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(false, ConnectionTestTokens.Clasificar(ex), null, null);
        }
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            // Huella que sirve el endpoint de este host:puerto concreto.
            var served = await _opsFactory.GetServedThumbprintAsync(b.Hostname, b.Port, ct).ConfigureAwait(false);
            if (served is null)
            {
                return new VerifyResult(false, null, "tls-endpoint-no-certificate");
            }
            var ok = string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : TlsProbeTokens.HuellaDistintaCon(served));
        }
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException or TimeoutException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Fallo transitorio de la sonda TLS, o su propio límite; la cancelación de quien llama se propaga.
            return new VerifyResult(false, null, TlsProbeTokens.Clasificar(ex));
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        await using var ops = await AbrirAsync(b.SiteName, ct).ConfigureAwait(false);
        var storeThumbprint = ReadStoreThumbprint(backup);
        if (storeThumbprint is not null)
        {
            await ops.BindAsync(b.SiteName, b.Hostname, b.Port, storeThumbprint, ct).ConfigureAwait(false);
        }
        else
        {
            await ops.UnbindAsync(b.SiteName, b.Hostname, b.Port, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// El destino tiene enlazada la huella grabada en el backup.
    /// </summary>
    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        await using var ops = await AbrirAsync(b.SiteName, ct).ConfigureAwait(false);
        var current = await ops.GetBoundThumbprintAsync(b.SiteName, b.Hostname, b.Port, ct).ConfigureAwait(false);
        return string.Equals(current, ReadStoreThumbprint(backup), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lee la huella grabada por <see cref="BackupAsync"/>: <c>null</c> si el
    /// backup fue "none"; sin discriminador devuelve la huella previa del
    /// backup.
    /// </summary>
    private static string? ReadStoreThumbprint(InstallBackup backup)
    {
        if (!backup.BackupReference.StartsWith(BindingV1, StringComparison.Ordinal))
        {
            return backup.PreviousThumbprint;
        }

        var thumbprint = backup.BackupReference[BindingV1.Length..];
        return string.Equals(thumbprint, "none", StringComparison.Ordinal) ? null : thumbprint;
    }

    /// <summary>
    /// Deduplicación por puerto y por host sin distinguir mayúsculas.
    /// </summary>
    private sealed class HostPortComparer : IEqualityComparer<(string Host, int Port)>
    {
        public static readonly HostPortComparer OrdinalIgnoreCaseOnHost = new();

        public bool Equals((string Host, int Port) x, (string Host, int Port) y)
            => x.Port == y.Port && string.Equals(x.Host, y.Host, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Host, int Port) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Host), obj.Port);
    }
}
