/*
 * Reads Debian's apache2ctl -S dump into vhost records, reads and rewrites the TLS directives of
 * one VirtualHost block, and creates or removes a TLS vhost for a hostname and port. Read and
 * Rewrite both go through Scan, which walks from the given line to the first closing tag.
 * EnsureAsync uses Parse to skip a port that already serves the name, writes a marker before any
 * change and rewrites it with a stamp after each step that succeeds. UndoAsync reverts only the
 * stamped steps and deletes the marker last.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Abstractions;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>Un vhost de Apache: su ServerName, sus alias, y el archivo y la línea de su <c>&lt;VirtualHost&gt;</c>.</summary>
public sealed record ApacheVirtualHost(string ServerName, IReadOnlyList<string> Aliases, string ConfigFile, int ConfigLine, int Port = 0);

/// <summary>Un vhost a reescribir y sus directivas TLS actuales.</summary>
public sealed record VhostRewrite(ApacheVirtualHost Vhost, VhostTlsDirectives? Tls);

/// <summary>
/// Lee <c>apache2ctl -S</c> de Debian: <c>port 443 namevhost NOMBRE (ARCHIVO:LÍNEA)</c> con sus
/// líneas <c>alias NOMBRE</c>, y <c>*:80 NOMBRE (ARCHIVO:LÍNEA)</c> para el único vhost de un puerto.
/// </summary>
public static partial class ApacheVirtualHostDump
{
    /// <summary>
    /// Matches indented entries such as `port 443 namevhost a.example
    /// (/etc/apache2/sites-enabled/a.conf:2)`: group 1 is the port, 2 the name, 3 the file, 4 the
    /// line; the greedy file group splits at the last colon before the digits.
    /// </summary>
    [GeneratedRegex(@"^\s+port (\d+) namevhost (\S+) \((.+):(\d+)\)\s*$")]
    private static partial Regex NameVhost();

    /// <summary>
    /// Matches unindented entries for a port with a single vhost, such as `*:80 a.example
    /// (/etc/apache2/sites-enabled/000-default.conf:1)`; its groups are numbered like NameVhost's,
    /// so both feed the same constructor.
    /// </summary>
    [GeneratedRegex(@"^\S+:(\d+)\s+(\S+) \((.+):(\d+)\)\s*$")]
    private static partial Regex UnicoDelPuerto();

    /// <summary>
    /// Matches alias lines under a vhost, with or without the `wild` prefix; group 1 is the alias.
    /// </summary>
    [GeneratedRegex(@"^\s+(?:wild )?alias (\S+)\s*$")]
    private static partial Regex Alias();

    public static IReadOnlyList<ApacheVirtualHost> Parse(string output)
    {
        var vhosts = new List<ApacheVirtualHost>();
        // Holds the alias list of the vhost just read; it is null after any line that is neither a
        // vhost nor an alias, so an alias line there is dropped.
        List<string>? aliases = null;
        foreach (var line in output.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            var m = NameVhost().Match(line);
            if (!m.Success) m = UnicoDelPuerto().Match(line);
            if (m.Success)
            {
                // The record keeps this same list, so alias lines that follow are added to it
                // after the record is built.
                aliases = [];
                vhosts.Add(new ApacheVirtualHost(m.Groups[2].Value, aliases, m.Groups[3].Value,
                    int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
            }
            else if (Alias().Match(line) is { Success: true } a && aliases is not null) aliases.Add(a.Groups[1].Value);
            else aliases = null;
        }
        return vhosts;
    }
}

/// <summary>Lee y reescribe SSLCertificateFile, SSLCertificateKeyFile y SSLCertificateChainFile de un vhost.</summary>
public static class ApacheVhostTlsDirectives
{
    private static readonly string[] Directivas = ["SSLCertificateFile", "SSLCertificateKeyFile", "SSLCertificateChainFile"];

    /// <summary>Las líneas del vhost que empieza en <paramref name="line"/> con una directiva TLS o la marca, y la de su cierre.</summary>
    private static (List<(int Line, string Name, string Value)> Found, int Close) Scan(string text, int line)
    {
        var lines = text.Split('\n');
        var found = new List<(int, string, string)>();
        // Line numbers are 1-based, as in the apache2ctl dump.
        for (var n = line; n <= lines.Length; n++)
        {
            var trimmed = lines[n - 1].Trim();
            // The first closing tag ends the block; directives after it belong to other vhosts and
            // are never collected.
            if (trimmed.StartsWith("</VirtualHost", StringComparison.OrdinalIgnoreCase)) return (found, n);
            if (trimmed.StartsWith(NginxServerTlsDirectives.Marker, StringComparison.Ordinal))
                found.Add((n, NginxServerTlsDirectives.Marker, trimmed[NginxServerTlsDirectives.Marker.Length..].Trim()));
            // Splits on the first whitespace run, and a match keeps the spelling from Directivas:
            // `sslcertificatefile "/etc/ssl/a.crt"` is recorded as (SSLCertificateFile,
            // /etc/ssl/a.crt).
            var parts = trimmed.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && Directivas.FirstOrDefault(d => d.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) is { } name)
                found.Add((n, name, parts[1].Trim().Trim('"')));
        }
        // Returns -1 when the text ends without a closing tag.
        return (found, -1);
    }

    /// <summary>Las directivas del vhost; null sin SSLCertificateFile.</summary>
    public static VhostTlsDirectives? Read(string text, int line)
    {
        var (found, _) = Scan(text, line);
        string? Of(string name) => found.Where(f => f.Name == name).Select(f => f.Value).FirstOrDefault();
        var cert = Of("SSLCertificateFile");
        // Without a certificate line the vhost counts as having no TLS, even if a key line is
        // present.
        return cert is null ? null
            : new VhostTlsDirectives(cert, Of("SSLCertificateKeyFile"), Of("SSLCertificateChainFile"), Of(NginxServerTlsDirectives.Marker));
    }

    /// <summary>
    /// Apunta el certificado y la llave a los archivos nuevos, cada uno en su línea y con la marca
    /// del certificado; la cadena viaja en el certificado, así que una SSLCertificateChainFile se quita.
    /// </summary>
    public static string Rewrite(string text, int line, string certFile, string keyFile, string canonicalName)
    {
        var (found, close) = Scan(text, line);
        // Every scanned line number, chain and marker included, is handed over, while only marker,
        // certificate and key lines are supplied, so no chain directive comes back.
        return TlsLines.Replace(text, found.Select(f => f.Line).ToHashSet(), close,
            [NginxServerTlsDirectives.Marker + canonicalName, $"SSLCertificateFile \"{certFile}\"", $"SSLCertificateKeyFile \"{keyFile}\""],
            _ => "");
    }
}

/// <summary>
/// Aprovisiona en Apache el vhost TLS que falta, sobre el layout de Debian (sites-available,
/// sites-enabled), con el mismo contrato que <see cref="NginxEndpointProvisioner"/>. Si mod_ssl
/// está apagado lo enciende y la reversión lo vuelve a apagar; el marcador dice qué hizo.
/// </summary>
public sealed class ApacheEndpointProvisioner(IFileReloadOps ops) : IEndpointProvisioner
{
    public const string SitesAvailable = "/etc/apache2/sites-available";
    public const string SitesEnabled = "/etc/apache2/sites-enabled";
    private const string SiteEnabledByUs = "site=enabled-by-deploy";
    private const string SslEnabledByUs = "ssl=enabled-by-deploy";

    /// <summary>El nombre del vhost, de su archivo y de su marcador.</summary>
    public static string VhostName(string hostname, int port) => EndpointNames.SlugFor(hostname, port);

    public static string MarkerPath(string hostname, int port) => $"{SitesAvailable}/{VhostName(hostname, port)}.clmprov";

    private static string Q(string value) => EndpointNames.Quote(value);

    public async Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct)
    {
        var dump = await ops.RunProbeAsync("apache2ctl -S 2>/dev/null", ct);
        if (dump.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.ConfiguracionIlegible,
                $"No se pudo leer la configuración de vhosts (apache2ctl -S devolvió {dump.ExitCode}); aprovisionar sería escribir a ciegas.");
        var wanted = EndpointServerName.Normalize(hostname);
        // A name that normalizes to empty, or any parsed vhost on this port whose ServerName or
        // alias matches it, returns false with nothing written.
        if (wanted.Length == 0 || ApacheVirtualHostDump.Parse(dump.StandardOutput).Any(v => v.Port == port
                && new[] { v.ServerName }.Concat(v.Aliases).Any(n => EndpointServerName.Matches(n, wanted))))
            return false;

        if ((await ops.RunProbeAsync($"command -v apache2ctl >/dev/null && test -d {Q(SitesAvailable)} && test -d {Q(SitesEnabled)}", ct)).ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.LayoutDeSitiosAusente,
                "El servidor no tiene el layout de sitios de Apache (sites-available/sites-enabled); el vhost se crea a mano.");

        var name = VhostName(hostname, port);
        var marker = MarkerPath(hostname, port);
        // The marker holds only the site line before any configuration changes, so if a later step
        // fails, UndoAsync still finds it and deletes a half-written site file.
        var sello = new StringBuilder($"site={name}\n");
        await ops.WriteFileAsync(marker, sello.ToString(), false, ct);

        // mod_ssl counts as on when ssl.load exists in mods-enabled; it is enabled and stamped
        // only when it does not, so undo never turns off a module that was already on.
        if ((await ops.RunProbeAsync("test -e /etc/apache2/mods-enabled/ssl.load", ct)).ExitCode != 0)
        {
            var enabled = await ops.RunProbeAsync("a2enmod -q ssl", ct);
            if (enabled.ExitCode != 0)
                throw new TargetOperationFailedException(TargetFailureTokens.ModuloSslNoHabilitado,
                    $"No se pudo habilitar mod_ssl (a2enmod devolvió {enabled.ExitCode}).");
            sello.Append(SslEnabledByUs).Append('\n');
            await ops.WriteFileAsync(marker, sello.ToString(), false, ct);
        }

        // Un puerto que nadie escucha necesita su Listen.
        var listening = await ops.RunProbeAsync(
            $"grep -rqsE '^\\s*Listen\\s+(\\S+:)?{port}(\\s|$)' /etc/apache2/ports.conf /etc/apache2/conf-enabled {Q(SitesEnabled)}", ct);
        var site = $"{SitesAvailable}/{name}.conf";
        await ops.WriteFileAsync(site,
            "# Endpoint TLS aprovisionado por el despliegue; el rollback lo borra.\n"
            + (listening.ExitCode == 0 ? "" : $"Listen {port}\n")
            + $"<VirtualHost *:{port}>\n    ServerName {hostname}\n    SSLEngine on\n"
            + $"    SSLCertificateFile \"{files.CertPath}\"\n    SSLCertificateKeyFile \"{files.KeyPath}\"\n</VirtualHost>\n", false, ct);

        // -sfn replaces an existing link of the same name instead of failing.
        var linked = await ops.RunProbeAsync($"ln -sfn {Q(site)} {Q($"{SitesEnabled}/{name}.conf")}", ct);
        if (linked.ExitCode != 0)
            throw new TargetOperationFailedException(TargetFailureTokens.VhostNoActivado,
                $"No se pudo habilitar el vhost recién creado (ln devolvió {linked.ExitCode}).");
        // The site stamp is added only once the link exists, so undo removes the link only when
        // this run made it.
        sello.Append(SiteEnabledByUs).Append('\n');
        await ops.WriteFileAsync(marker, sello.ToString(), false, ct);
        return true;
    }

    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var marker = MarkerPath(hostname, port);
        var read = await ops.ReadTextAsync(marker, ct);
        // No marker means nothing was provisioned here: the result is false and no command runs.
        if (read is null) return false;
        var sellos = read.Split('\n').Select(l => l.Trim()).ToHashSet(StringComparer.Ordinal);
        var name = VhostName(hostname, port);

        // Steps run in the reverse order of EnsureAsync: link, then site file, then mod_ssl; any
        // failure throws and leaves the marker so a later undo can retry.
        if (sellos.Contains(SiteEnabledByUs)
            && (await ops.RunProbeAsync($"rm -f {Q($"{SitesEnabled}/{name}.conf")}", ct)).ExitCode is var off and not 0)
            throw new TargetOperationFailedException(TargetFailureTokens.VhostNoDesactivado,
                $"No se pudo deshabilitar el vhost creado por el despliegue (rm devolvió {off}).");
        // The site file is removed whenever a marker exists, since the marker is written before
        // the file; rm -f also succeeds when the file was never written.
        if ((await ops.RunProbeAsync($"rm -f {Q($"{SitesAvailable}/{name}.conf")}", ct)).ExitCode is var removed and not 0)
            throw new TargetOperationFailedException(TargetFailureTokens.VhostNoBorrado,
                $"No se pudo borrar el vhost creado por el despliegue (rm devolvió {removed}).");
        if (sellos.Contains(SslEnabledByUs) && (await ops.RunProbeAsync("a2dismod -q -f ssl", ct)).ExitCode is var dis and not 0)
            throw new TargetOperationFailedException(TargetFailureTokens.ModuloSslNoRevertido,
                $"No se pudo volver a apagar mod_ssl (a2dismod devolvió {dis}).");

        // The marker goes last and its exit code is ignored, after every revert step has
        // succeeded.
        await ops.RunProbeAsync($"rm -f {Q(marker)}", ct);
        return true;
    }

    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        // Errors other than cancellation are swallowed, so forgetting never fails the caller, and
        // the configuration is left as is.
        try { await ops.RunProbeAsync($"rm -f {Q(MarkerPath(hostname, port))}", ct); }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }
}
