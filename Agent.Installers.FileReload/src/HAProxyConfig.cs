using System.Globalization;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>Una línea <c>bind</c> de un frontend o listen: su línea (1-based), su puerto, si es TLS y sus <c>crt</c>.</summary>
public sealed record HAProxyBind(string Seccion, int Linea, int Puerto, bool Tls, IReadOnlyList<string> Certificados);

public sealed record HAProxyConfig(IReadOnlyList<HAProxyBind> Binds);

public static class HAProxyConfigParser
{
    private static readonly string[] Secciones =
        ["global", "defaults", "frontend", "backend", "listen", "peers", "resolvers", "userlist", "cache", "program", "http-errors", "ring", "mailers"];

    public static HAProxyConfig Parse(string text)
    {
        var binds = new List<HAProxyBind>();
        string? seccion = null;
        var lines = text.Split('\n');
        for (var n = 1; n <= lines.Length; n++)
        {
            var words = Words(lines[n - 1]);
            if (words.Length == 0) continue;
            // A header keeps its keyword plus name, e.g. "frontend web". Binds before any header
            // or outside frontend/listen are ignored.
            if (Secciones.Contains(words[0])) seccion = words[0] + (words.Length > 1 ? " " + words[1] : "");
            else if (words[0] == "bind" && words.Length > 1 && seccion is not null
                     && (seccion.StartsWith("frontend", StringComparison.Ordinal) || seccion.StartsWith("listen", StringComparison.Ordinal))
                     && PortOf(words[1]) is { } port)
            {
                // Pairs each word with the one after it, so "crt X" yields X. A trailing "crt"
                // with no path yields nothing.
                var crts = words.Skip(2).Zip(words.Skip(3)).Where(p => p.First == "crt").Select(p => p.Second).ToArray();
                binds.Add(new HAProxyBind(seccion, n, port, words.Contains("ssl"), crts));
            }
        }
        return new HAProxyConfig(binds);
    }

    internal static string[] Words(string line)
    {
        var hash = line.IndexOf('#');
        return (hash < 0 ? line : line[..hash]).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>El puerto de la primera dirección: <c>:443</c>, <c>*:443</c>, <c>[::]:443</c>, <c>ipv4@:443</c>.</summary>
    private static int? PortOf(string address)
    {
        var first = address.Split(',')[0];
        var at = first.LastIndexOf(':');
        // NumberStyles.None rejects signs and spaces. An address with no ':' yields null and its
        // bind is skipped.
        return at >= 0 && int.TryParse(first[(at + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : null;
    }
}

public sealed record HAProxyBindRewrite(HAProxyBind Bind);

public sealed record HAProxyBindRewritePlan(IReadOnlyList<HAProxyBindRewrite> ToRewrite)
{
    /// <summary>
    /// Los binds TLS del puerto que tienen que servir el bundle nuevo: no los que ya lo cargan (el
    /// bundle o el directorio que lo contiene) ni los que cargan el archivo canónico de un
    /// certificado cuyo nombre este certificado no cubre, que son de otro sitio.
    /// </summary>
    public static HAProxyBindRewritePlan Build(HAProxyConfig parsed, IReadOnlyList<string> certificateNames,
        string bundlePath, string certDirectory, int port)
    {
        bool DeOtroSitio(string crt)
        {
            // A crt with no '/' gives an empty directory, so it only matches an empty
            // certDirectory. For "/etc/ssl/wildcard.example.com.pem", dir is "/etc/ssl" and the
            // name becomes "*.example.com".
            var dir = crt[..Math.Max(crt.LastIndexOf('/'), 0)];
            if (!string.Equals(dir, certDirectory.TrimEnd('/'), StringComparison.Ordinal)) return false;
            var name = Path.GetFileNameWithoutExtension(crt);
            if (name.StartsWith("wildcard.", StringComparison.Ordinal)) name = "*." + name["wildcard.".Length..];
            return !CertificateEndpointSelection.Covers(certificateNames, name)
                   && !certificateNames.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
        }

        return new HAProxyBindRewritePlan(parsed.Binds
            .Where(b => b.Puerto == port && b.Tls)
            .Where(b => !b.Certificados.Any(c => c == bundlePath || c.TrimEnd('/') == certDirectory.TrimEnd('/')))
            .Where(b => b.Certificados.Count == 0 || !DeOtroSitio(b.Certificados[0]))
            .Select(b => new HAProxyBindRewrite(b))
            .ToArray());
    }
}

public static partial class HAProxyBindRewriter
{
    public static string MarkerPath(string hostname, int port)
        => $"{ApacheVhostRewriter.StateDirectory}/{EndpointNames.SlugFor(hostname, port)}.clmhaproxy";

    [GeneratedRegex(@"(\scrt\s+)(\S+)")]
    private static partial Regex Crt();

    [GeneratedRegex(@"\sssl(?=\s|$)")]
    private static partial Regex Ssl();

    /// <summary>El primer <c>crt</c> del bind de esa línea pasa a ser el bundle; sin <c>crt</c>, se agrega tras <c>ssl</c>.</summary>
    public static string Rewrite(string text, int line, string bundlePath)
    {
        var lines = text.Split('\n');
        // The line is 1-based and split on '\n' like the parser, so HAProxyBind.Linea points here.
        var bind = lines[line - 1];
        var hash = bind.IndexOf('#');
        // The comment is split off so a "crt" inside it is never rewritten.
        var (codigo, comentario) = hash < 0 ? (bind, "") : (bind[..hash], bind[hash..]);
        // Only the first crt is replaced, keeping its leading whitespace and "crt ". With neither
        // crt nor ssl, the line stays unchanged.
        codigo = Crt().IsMatch(codigo)
            ? Crt().Replace(codigo, m => m.Groups[1].Value + bundlePath, 1)
            : Ssl().Replace(codigo, m => m.Value + " crt " + bundlePath, 1);
        lines[line - 1] = codigo + comentario;
        return string.Join('\n', lines);
    }
}

/// <summary>
/// Aprovisiona en HAProxy un frontend TLS en el puerto cuando ningún bind lo sirve; la reversión lo
/// quita. El marcador guarda el texto agregado.
/// </summary>
public sealed class HAProxyEndpointProvisioner(IFileReloadOps ops) : IEndpointProvisioner
{
    public const string ConfigPath = "/etc/haproxy/haproxy.cfg";

    public static string MarkerPath(string hostname, int port)
        => $"{ApacheVhostRewriter.StateDirectory}/{EndpointNames.SlugFor(hostname, port)}.clmhaprov";

    private async Task<string> ConfigAsync(CancellationToken ct)
        => await ops.ReadTextAsync(ConfigPath, ct)
           ?? throw new TargetOperationFailedException(TargetFailureTokens.ConfiguracionIlegible,
               $"No se pudo leer {ConfigPath}; aprovisionar sería escribir a ciegas.");

    public async Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct)
    {
        var config = await ConfigAsync(ct);
        // Any TLS bind on the port, in any frontend or listen, counts as served, and then nothing
        // is written.
        if (HAProxyConfigParser.Parse(config).Binds.Any(b => b.Puerto == port && b.Tls)) return false;

        var slug = EndpointNames.SlugFor(hostname, port);
        var section = $"\n# Endpoint TLS aprovisionado por el despliegue; el rollback lo borra.\nfrontend tls-{slug}\n"
                      + $"    mode http\n    bind :{port} ssl crt {files.CertPath}\n    http-request return status 404\n";
        // The marker is written before the config. If the second write fails, UndoAsync finds no
        // section and only drops the marker.
        await ops.WriteFileAsync(MarkerPath(hostname, port), section, false, ct);
        // Trailing newlines are trimmed, and the section begins with '\n', so exactly one blank
        // line precedes it.
        await ops.WriteFileAsync(ConfigPath, config.TrimEnd('\n') + "\n" + section, false, ct);
        return true;
    }

    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var section = await ops.ReadTextAsync(MarkerPath(hostname, port), ct);
        if (section is null) return false;
        var config = await ConfigAsync(ct);
        // An exact ordinal match is required. If the section was edited, the config is left alone
        // but the marker is still removed.
        var at = config.IndexOf(section, StringComparison.Ordinal);
        if (at >= 0) await ops.WriteFileAsync(ConfigPath, config.Remove(at, section.Length), false, ct);
        await ForgetAsync(hostname, port, ct);
        return true;
    }

    public Task ForgetAsync(string hostname, int port, CancellationToken ct)
        => ops.RunProbeAsync("rm -f " + EndpointNames.Quote(MarkerPath(hostname, port)), ct);
}
