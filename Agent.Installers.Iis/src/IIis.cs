using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Iis;

/// <summary>IIS binding enumeration on top of the site-level operations.
/// All methods are synchronous; callers in async contexts should dispatch via Task.Run if needed.</summary>
public interface IIisBindingEnumerator : IIisSiteManager
{
    /// <summary>Enumerates every HTTPS binding across all sites.</summary>
    IReadOnlyList<IisHttpsBinding> EnumerateHttpsBindings();

    /// <summary>Whether the named site exists in IIS config.</summary>
    bool SiteExists(string siteName);
}

/// <summary>Per-connection IIS operation surface. The connection is opened once and disposed
/// deterministically.</summary>
public interface IIisOps : IAsyncDisposable
{
    /// <summary>
    /// Async counterparts of the synchronous site operations, each scoped to the connection this
    /// instance was opened for.
    /// </summary>
    Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(CancellationToken ct);
    Task<string> GetBoundThumbprintAsync(string siteName, string hostname, int port, CancellationToken ct);
    Task<bool> SiteExistsAsync(string siteName, CancellationToken ct);
    /// <summary>
    /// Takes the store thumbprint and returns a SHA256 fingerprint. These are two different
    /// identifiers for one certificate, so don't pass one where the other is expected.
    /// </summary>
    Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct);
    Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct);
    /// <summary>
    /// A binding is identified by the site, hostname and port together. UnbindAsync must receive
    /// the same three values to remove what this created.
    /// </summary>
    Task BindAsync(string siteName, string hostname, int port, string thumbprint, CancellationToken ct);
    Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct);
}

/// <summary>Factory + connection-independent helpers.
/// OpenAsync builds an IIisOps for a specific connection.
/// GetServedThumbprintAsync is connection-independent and stays here rather than on IIisOps
/// because it doesn't need a connection.</summary>
public interface IIisOpsFactory
{
    /// <summary>
    /// The caller owns the returned IIisOps and must dispose it so the connection it holds is
    /// released.
    /// </summary>
    Task<IIisOps> OpenAsync(IisConnection connection, CancellationToken ct);
    /// <summary>
    /// Needs no connection because it reads the certificate a live endpoint actually serves. This
    /// can differ from the configured thumbprint returned by GetBoundThumbprintAsync, so comparing
    /// the two shows whether a binding change has taken effect.
    /// </summary>
    Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public enum IisExecutionMode
{
    /// <summary>Direct in-process IIS operations on the same host as the agent.</summary>
    Local,

    /// <summary>Remote operations over WS-Management.</summary>
    WsMan,
}

/// <summary>Site-level IIS operations: import a cert into the store, wire it to a
/// hostname:port, and read which certificate a site uses.</summary>
public interface IIisSiteManager
{
    /// <summary>Thumbprint of the cert bound at this site's hostname:port.</summary>
    string GetBoundThumbprint(string siteName, string hostname, int port);

    /// <summary>SHA256 fingerprint of the cert with the given store thumbprint.</summary>
    string GetCertificateSha256(string storeThumbprint);

    /// <summary>Imports a PFX from bytes with the given password.</summary>
    string ImportPfx(byte[] pfxBytes, string password);

    /// <summary>Binds the cert with the given thumbprint to the site's hostname:port.</summary>
    void Bind(string siteName, string hostname, int port, string thumbprint);

    /// <summary>Removes the binding for the named hostname:port.
    /// Counterpart to <see cref="Bind"/>.</summary>
    void Unbind(string siteName, string hostname, int port);

    /// <summary>Reads the thumbprint of the certificate served at the given
    /// hostname and port.</summary>
    string GetServedThumbprint(string hostname, int port);
}
