/*
 * Adapts the synchronous IIS calls of the wrapped instance to the asynchronous IIisOps shape, for
 * the case where IIS is managed from the same process. Each method checks the token once, then
 * runs the call synchronously on the caller's thread and wraps its result in an already completed
 * task. Cancellation is therefore honoured only before the work starts, and an exception from the
 * call is thrown straight from the method rather than stored in the returned task.
 */
namespace Agent.Installers.Iis;

using ControlPlane.Core.Contracts;

/// <summary>
/// Ejecución local de <see cref="IIisOps"/> sobre el enumerador y el gestor
/// reales del propio proceso.
/// </summary>
public sealed class LocalIisOps : IIisOps
{
    private readonly IIisBindingEnumerator _iis;

    public LocalIisOps(IIisBindingEnumerator iis) => _iis = iis;

    public Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.EnumerateHttpsBindings());
    }

    public Task<bool> SiteExistsAsync(string siteName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.SiteExists(siteName));
    }

    public Task<string?> GetBoundThumbprintAsync(string siteName, string hostname, int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.GetBoundThumbprint(siteName, hostname, port));
    }

    public Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.GetCertificateSha256(storeThumbprint));
    }

    public Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_iis.ImportPfx(pfxBytes, password));
    }

    public Task BindAsync(string siteName, string hostname, int port, string thumbprint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _iis.Bind(siteName, hostname, port, thumbprint);
        return Task.CompletedTask;
    }

    public Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _iis.Unbind(siteName, hostname, port);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is owned here: the wrapped instance is not disposed, so it can outlive this wrapper.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
