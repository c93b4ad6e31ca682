/*
 * Runs each IIS operation as a script built by IisPowerShell on another machine through the
 * executor, then turns the script's exit code and standard output into the IIisOps result. Most
 * operations go through RunOrThrowAsync, where any non-zero exit becomes an
 * InvalidOperationException naming the step. The two lookups instead read exit code 65, and also
 * 66 for the binding lookup, as a normal "not found" answer. Disposing this instance disposes the
 * executor with it.
 */
namespace Agent.Installers.Iis;

using ControlPlane.Core.Contracts;

/// <summary>
/// Ejecución remota de <see cref="IIisOps"/> sobre WinRM: cada operación se
/// ejecuta como un script PowerShell en el destino mediante
/// <see cref="IRemoteExecutor"/>.
/// </summary>
public sealed class WsManIisOps : IIisOps
{
    private readonly IRemoteExecutor _executor;

    public WsManIisOps(IRemoteExecutor executor) => _executor = executor;

    public async Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(CancellationToken ct)
    {
        var result = await RunOrThrowAsync(IisPowerShell.EnumerateHttpsBindings(), "enumerar los bindings", ct)
            .ConfigureAwait(false);
        return IisPowerShell.ParseBindings(result);
    }

    public async Task<string?> GetBoundThumbprintAsync(string siteName, string hostname, int port, CancellationToken ct)
    {
        var result = await _executor.RunAsync(IisPowerShell.GetBoundThumbprint(siteName, hostname, port), ct).ConfigureAwait(false);
        // Sitio ausente o sin binding HTTPS: no hay huella; no es un fallo de
        // ejecución.
        if (result.ExitCode is 65 or 66)
        {
            return null;
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo leer el binding del IIS remoto (exit {result.ExitCode}).");
        }

        // Trimming drops surrounding whitespace and line breaks, so the thumbprint can be compared
        // with others as a plain string.
        return result.StandardOutput.Trim();
    }

    public async Task<bool> SiteExistsAsync(string siteName, CancellationToken ct)
    {
        var result = await _executor.RunAsync(IisPowerShell.SiteExists(siteName), ct).ConfigureAwait(false);
        // Only 65 means a missing site here; 66 gets no special handling, so it falls through to
        // the throw below.
        if (result.ExitCode == 65)
        {
            return false;
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo leer el sitio del IIS remoto (exit {result.ExitCode}).");
        }

        return true;
    }

    public async Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct)
    {
        var stdout = await RunOrThrowAsync(
            IisPowerShell.GetCertificateSha256(storeThumbprint), "leer el certificado del almacén", ct).ConfigureAwait(false);
        return stdout.Trim();
    }

    public async Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct)
    {
        var stdout = await RunOrThrowAsync(
            IisPowerShell.ImportPfx(pfxBytes, password), "importar el certificado", ct).ConfigureAwait(false);
        return stdout.Trim();
    }

    /// <summary>
    /// Bind and Unbind return the task directly; their output is discarded, and only a non-zero
    /// exit raises an error.
    /// </summary>
    public Task BindAsync(string siteName, string hostname, int port, string thumbprint, CancellationToken ct)
        => RunOrThrowAsync(IisPowerShell.Bind(siteName, hostname, port, thumbprint), "enlazar el certificado", ct);

    public Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct)
        => RunOrThrowAsync(IisPowerShell.Unbind(siteName, hostname, port), "desenlazar el certificado", ct);

    private async Task<string> RunOrThrowAsync(string script, string que, CancellationToken ct)
    {
        // Only the exit code is checked, and standard output is returned untrimmed, so callers
        // that expect a single value trim it themselves.
        var result = await _executor.RunAsync(script, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo {que} en el IIS remoto (exit {result.ExitCode}).");
        }

        return result.StandardOutput;
    }

    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}
