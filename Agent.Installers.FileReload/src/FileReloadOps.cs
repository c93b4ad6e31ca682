using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.FileReload;

/// <summary>Las operaciones sobre el servidor administrado que necesita el instalador.</summary>
public interface IFileReloadOps : IAsyncDisposable
{
    /// <summary>Ejecuta un comando y devuelve su salida; un código distinto de cero no es una excepción.</summary>
    Task<RemoteExecutionResult> RunProbeAsync(string command, CancellationToken ct);

    /// <summary>TargetOperationFailedException (command-failed, command-could-not-start) si falla.</summary>
    Task RunConfigTestAsync(string command, CancellationToken ct);

    /// <summary>TargetOperationFailedException (command-failed, command-could-not-start) si falla.</summary>
    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>Un archivo sensible queda legible sólo por su dueño.</summary>
    Task WriteFileAsync(string path, string content, bool sensitive, CancellationToken ct);

    /// <summary>Null cuando el archivo no existe.</summary>
    Task<string?> ReadTextAsync(string path, CancellationToken ct);

    /// <summary>SHA-256 del primer certificado del archivo; null cuando no existe o no tiene uno.</summary>
    Task<string?> ReadThumbprintAsync(string path, CancellationToken ct);

    /// <summary>Respalda cada archivo o, si no existe, registra que no existía.</summary>
    Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct);

    /// <summary>Devuelve cada archivo a su respaldo; borra el que no existía.</summary>
    Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct);

    Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct);
}

public interface IFileReloadOpsFactory
{
    Task<IFileReloadOps> OpenAsync(FileReloadConnection connection, CancellationToken ct);

    /// <summary>La sonda común de Core.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>La fábrica del agente: cada operación corre en este host por /bin/sh.</summary>
public sealed class ShellFileReloadOpsFactory : IFileReloadOpsFactory
{
    public Task<IFileReloadOps> OpenAsync(FileReloadConnection connection, CancellationToken ct)
        => Task.FromResult<IFileReloadOps>(new ShellFileReloadOps());

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}

/// <summary>Las operaciones por /bin/sh; los respaldos viven bajo el directorio de estado del agente.</summary>
public sealed class ShellFileReloadOps : IFileReloadOps
{
    private const string BackupDirectory = ApacheVhostRewriter.StateDirectory + "/backups";

    private static string Q(string value) => EndpointNames.Quote(value);

    private static string BackupOf(string path)
        => BackupDirectory + "/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..32];

    private static async Task<RemoteExecutionResult> ShAsync(string command, string? stdin, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("/bin/sh")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);
        Process process;
        try { process = Process.Start(psi)!; }
        catch (Win32Exception ex)
        {
            throw new TargetOperationFailedException(TargetFailureTokens.ComandoNoArranco, $"No arrancó /bin/sh: {ex.Message}");
        }
        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            if (stdin is not null) await process.StandardInput.WriteAsync(stdin.AsMemory(), ct);
            process.StandardInput.Close();
            await process.WaitForExitAsync(ct);
            return new RemoteExecutionResult(process.ExitCode, await stdout, await stderr);
        }
    }

    public Task<RemoteExecutionResult> RunProbeAsync(string command, CancellationToken ct) => ShAsync(command, null, ct);

    public Task RunConfigTestAsync(string command, CancellationToken ct) => RunOrThrowAsync(command, ct);

    public Task RunReloadAsync(string command, CancellationToken ct) => RunOrThrowAsync(command, ct);

    private static async Task RunOrThrowAsync(string command, CancellationToken ct)
    {
        var result = await ShAsync(command, null, ct);
        // 126 y 127 son los de la shell cuando el comando no se pudo ejecutar.
        if (result.ExitCode is 126 or 127)
            throw new TargetOperationFailedException(TargetFailureTokens.ComandoNoArranco,
                $"El comando '{command}' no arrancó (exit {result.ExitCode}): {result.StandardError.Trim()}");
        if (result.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.ComandoFallo,
                $"El comando '{command}' devolvió {result.ExitCode}: {result.StandardError.Trim()}");
    }

    public async Task WriteFileAsync(string path, string content, bool sensitive, CancellationToken ct)
    {
        var p = Q(path);
        var write = sensitive ? $"umask 077 && cat > {p} && chmod 600 {p}" : $"cat > {p}";
        var result = await ShAsync($"mkdir -p \"$(dirname {p})\" && {write}", content, ct);
        if (result.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.EscrituraRemotaFallo,
                $"No se pudo escribir '{path}' (exit {result.ExitCode}): {result.StandardError.Trim()}");
    }

    public async Task<string?> ReadTextAsync(string path, CancellationToken ct)
    {
        var result = await ShAsync($"test -e {Q(path)} || exit 3; cat {Q(path)}", null, ct);
        if (result.ExitCode == 3) return null;
        if (result.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.LecturaRemotaFallo,
                $"No se pudo leer '{path}' (exit {result.ExitCode}): {result.StandardError.Trim()}");
        return result.StandardOutput;
    }

    public async Task<string?> ReadThumbprintAsync(string path, CancellationToken ct)
    {
        var text = await ReadTextAsync(path, ct);
        if (text is null || !text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)) return null;
        using var cert = X509Certificate2.CreateFromPem(text);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    public Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
        => EachAsync(paths, (p, b) => $"if test -e {p}; then cp -p {p} {b} && rm -f {b}.absent; else rm -f {b} && : > {b}.absent; fi", ct);

    public Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
        => EachAsync(paths, (p, b) => $"if test -e {b}.absent; then rm -f {p}; elif test -e {b}; then cp -p {b} {p}; fi", ct);

    public Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
        => EachAsync(paths, (_, b) => $"rm -f {b} {b}.absent", ct);

    private static async Task EachAsync(IEnumerable<string> paths, Func<string, string, string> command, CancellationToken ct)
    {
        var script = new StringBuilder($"set -e; mkdir -p {Q(BackupDirectory)}; chmod 700 {Q(BackupDirectory)}\n");
        foreach (var path in paths) script.AppendLine(command(Q(path), Q(BackupOf(path))));
        var result = await ShAsync(script.ToString(), null, ct);
        if (result.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.EscrituraRemotaFallo,
                $"No se pudo respaldar o restaurar los archivos (exit {result.ExitCode}): {result.StandardError.Trim()}");
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// El registro de conexión de un destino Nginx, Apache o HAProxy. Sin el layout canónico, el
/// certificado, la llave y la cadena van a las rutas que el registro nombra.
/// </summary>
public sealed record FileReloadConnection(
    bool UsesCanonicalPaths = false,
    string? CertDirectory = null,
    bool ShouldProvisionEndpoint = false,
    string? ConfigTestCommand = null,
    string? ReloadCommand = null,
    string? ConfigPath = null,
    string? CertPath = null,
    string? KeyPath = null,
    string? ChainPath = null);

public static class FileReloadConnectionSource
{
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>El registro JSON en <c>{tipo en minúsculas}-conn:{sitio}</c>, con el comando de recarga del producto si no nombra uno.</summary>
    public static async Task<FileReloadConnection> ReadAsync(IPluginVault vault, string targetType, string siteName, CancellationToken ct)
    {
        var json = await vault.Lease.ReadAsync($"{targetType.ToLowerInvariant()}-conn:{siteName}", ct);
        var conn = JsonSerializer.Deserialize<FileReloadConnection>(json, Opts)
                   ?? throw new InvalidOperationException("El registro de conexión del destino está vacío.");
        if (!string.IsNullOrWhiteSpace(conn.ReloadCommand)) return conn;
        return conn with
        {
            ReloadCommand = targetType.ToLowerInvariant() switch
            {
                "nginx" => "nginx -s reload",
                "apache" => "apachectl graceful",
                "haproxy" => "systemctl reload haproxy",
                _ => throw new InvalidOperationException($"El registro no nombra ReloadCommand y '{targetType}' no tiene uno por defecto."),
            },
        };
    }
}
