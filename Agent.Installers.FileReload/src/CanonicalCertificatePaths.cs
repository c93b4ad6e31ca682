using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>Las rutas del certificado, la llave y la cadena (null cuando la cadena viaja en el certificado).</summary>
public sealed record CertificateFileSet(string CertPath, string KeyPath, string? ChainPath, bool IsCanonical);

/// <summary>Crea el endpoint TLS que falta y lo retira en la reversión; el marcador dice qué hizo el despliegue.</summary>
public interface IEndpointProvisioner
{
    /// <summary>True si creó algo; false si el endpoint ya estaba servido.</summary>
    Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct);

    /// <summary>Deshace sólo lo que creó; false sin marcador.</summary>
    Task<bool> UndoAsync(string hostname, int port, CancellationToken ct);

    /// <summary>Olvida el marcador sin tocar la configuración.</summary>
    Task ForgetAsync(string hostname, int port, CancellationToken ct);
}

/// <summary>
/// El layout canónico: los archivos llevan el nombre que el producto le da al certificado, bajo el
/// directorio canónico, con la llave en un directorio propio.
/// </summary>
public static class CanonicalCertificatePaths
{
    /// <summary>El directorio canónico por defecto: el mismo que usa la reescritura de HAProxy.</summary>
    private static readonly string DefaultDirectory =
        ApacheVhostRewriter.StateDirectory[..ApacheVhostRewriter.StateDirectory.LastIndexOf('/')] + "/certs";

    /// <summary>
    /// El CN o, si no tiene, el primer nombre DNS, en minúsculas y con <c>*.</c> escrito <c>wildcard.</c>.
    /// </summary>
    public static string NameFor(string certificatePem)
    {
        // los nombres del certificado empiezan por su CN; sin él, por el primer nombre DNS
        var name = FileReloadTargetInstaller.NamesOf(certificatePem).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(name))
            throw new TargetOperationFailedException(TargetFailureTokens.CertificadoSinNombre,
                "El certificado no tiene CN ni nombres DNS de los que sacar el nombre de sus archivos.");
        name = name.Trim().ToLowerInvariant();
        if (name.StartsWith("*.", StringComparison.Ordinal)) name = "wildcard." + name[2..];
        if (name.StartsWith('.') || name.Contains("..", StringComparison.Ordinal)
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
            throw new TargetOperationFailedException(TargetFailureTokens.NombreNoUsableComoArchivo,
                $"El nombre del certificado '{name}' no se puede usar como nombre de archivo.");
        return name;
    }

    /// <summary>
    /// Canónico: <c>{dir}/{nombre}.crt</c> y <c>{dir}/private/{nombre}.key</c>, o un único
    /// <c>{dir}/{nombre}.pem</c> cuando es un bundle. Si no, las rutas del registro.
    /// </summary>
    public static CertificateFileSet Resolve(FileReloadConnection conn, string canonicalName, bool bundle)
    {
        if (conn.UsesCanonicalPaths)
        {
            if (string.IsNullOrWhiteSpace(canonicalName))
                throw new TargetOperationFailedException(TargetFailureTokens.NombreCanonicoVacio,
                    "El layout canónico necesita el nombre del certificado y llegó vacío.");
            var dir = Directory(conn.CertDirectory, DefaultDirectory);
            return bundle
                ? new CertificateFileSet($"{dir}/{canonicalName}.pem", $"{dir}/{canonicalName}.pem", null, true)
                : new CertificateFileSet($"{dir}/{canonicalName}.crt", $"{dir}/private/{canonicalName}.key", null, true);
        }

        var cert = string.IsNullOrWhiteSpace(conn.CertPath)
            ? throw new TargetOperationFailedException(TargetFailureTokens.RutaDeCertificadoFaltante,
                "El registro del destino no nombra la ruta del certificado (CertPath).")
            : conn.CertPath.Trim();
        var key = !string.IsNullOrWhiteSpace(conn.KeyPath) ? conn.KeyPath.Trim()
            : bundle ? cert
            : throw new TargetOperationFailedException(TargetFailureTokens.RutaDeLlaveFaltante,
                "El registro del destino no nombra la ruta de la llave (KeyPath).");
        return new CertificateFileSet(cert, key, string.IsNullOrWhiteSpace(conn.ChainPath) ? null : conn.ChainPath.Trim(), false);
    }

    /// <summary>El directorio configurado, sin espacios ni barra final; si no hay, el de respaldo.</summary>
    public static string Directory(string? configured, string fallback)
        => string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim().TrimEnd('/');
}

/// <summary>Un bloque a reescribir: el archivo y la línea donde empieza.</summary>
public sealed record BloqueAEscribir(string File, int Line);

/// <summary>
/// Reescribe bloques de configuración guardando bajo un marcador el texto original de cada archivo,
/// para poder dejarlos como estaban.
/// </summary>
public sealed class ConfigBlockRewriter(IFileReloadOps ops)
{
    private sealed record Original(string File, string Text);

    /// <summary>
    /// Reescribe cada bloque con <paramref name="rewrite"/>(texto, línea). Varios bloques de un mismo
    /// archivo se reescriben de abajo hacia arriba, así las líneas planeadas siguen siendo ciertas.
    /// </summary>
    public async Task ApplyAsync(string markerPath, IReadOnlyList<BloqueAEscribir> blocks,
        Func<string, int, string> rewrite, CancellationToken ct)
    {
        if (blocks.Count == 0) return;
        var originals = await ReadMarkerAsync(markerPath, ct) ?? [];
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in blocks.Select(b => b.File).Distinct(StringComparer.Ordinal))
        {
            texts[file] = await ops.ReadTextAsync(file, ct)
                          ?? throw new TargetOperationFailedException(TargetFailureTokens.ConfiguracionIlegible,
                              $"No se pudo leer '{file}' para reescribirlo.");
            // un marcador previo guarda el estado más antiguo: ése es el que se restaura
            if (originals.All(o => o.File != file)) originals.Add(new Original(file, texts[file]));
        }

        // el marcador antes que los archivos: si algo se corta después, la reversión sabe qué restaurar
        await ops.WriteFileAsync(markerPath, JsonSerializer.Serialize(originals), false, ct);
        foreach (var (file, text) in texts)
        {
            var nuevo = blocks.Where(b => b.File == file).Select(b => b.Line).Distinct().OrderDescending()
                .Aggregate(text, rewrite);
            await ops.WriteFileAsync(file, nuevo, false, ct);
        }
    }

    /// <summary>Devuelve cada archivo a su texto original; false cuando no hay marcador.</summary>
    public async Task<bool> UndoAsync(string markerPath, CancellationToken ct)
    {
        var originals = await ReadMarkerAsync(markerPath, ct);
        if (originals is null) return false;
        foreach (var original in originals) await ops.WriteFileAsync(original.File, original.Text, false, ct);
        await ForgetAsync(markerPath, ct);
        return true;
    }

    public Task ForgetAsync(string markerPath, CancellationToken ct)
        => ops.RunProbeAsync("rm -f " + EndpointNames.Quote(markerPath), ct);

    private async Task<List<Original>?> ReadMarkerAsync(string markerPath, CancellationToken ct)
    {
        var text = await ops.ReadTextAsync(markerPath, ct);
        return text is null ? null : JsonSerializer.Deserialize<List<Original>>(text);
    }
}
