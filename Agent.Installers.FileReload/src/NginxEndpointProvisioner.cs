using System.Globalization;
using System.Text;
using ControlPlane.Core.Abstractions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>
/// Aprovisiona el endpoint TLS en nginx cuando ningún bloque server escucha este nombre en el
/// puerto del destino: crea el vhost que falta y lo borra en la reversión. Es opt-in por destino.
///
/// Reglas del diseño:
/// - El filesystem no es la fuente de verdad: se mira la CONFIGURACIÓN EFECTIVA COMPLETA
///   (`nginx -T`), y la decisión es el listen real (:port), no el nombre del archivo.
/// - "Lo escribí yo" NO se prueba por el contenido: la reversión arranca del marcador.
/// - El alta es en UN comando (ln al final). Quien no tiene el layout sites-* lo aplica a mano.
/// </summary>
public sealed class NginxEndpointProvisioner(IFileReloadOps ops) : IEndpointProvisioner
{
    public const string SitesAvailable = "/etc/nginx/sites-available";
    public const string SitesEnabled = "/etc/nginx/sites-enabled";

    /// <summary>nginx -T imprime la configuración EFECTIVA completa, con los include resueltos. La
    /// salida de error se descarta para que las advertencias no contaminen el volcado.</summary>
    public const string ConfigDumpCommand = "nginx -T 2>/dev/null";

    /// <summary>Sello de que ESTE despliegue habilitó el link, dentro del marcador. Sin el sello, la
    /// reversión sólo borra el link si apunta a la conf que ella misma borra.</summary>
    private const string SiteEnabledByUs = "site=enabled-by-orbit";

    /// <summary>Herramental + layout mínimo, las dos cosas en un probe: o están o Ensure se va
    /// (un destino sin nginx no nos interesa, uno con nginx y sin sites-* no sabemos operar).</summary>
    public static readonly string ToolingCommand =
        $"command -v nginx >/dev/null && test -d {EndpointNames.Quote(SitesAvailable)} " +
        $"&& test -d {EndpointNames.Quote(SitesEnabled)}";

    private IFileReloadOps _ops = ops;

    public async Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct)
    {
        // Si no podemos leer la configuración efectiva no tenemos con qué comparar, y aprovisionar
        // sería escribir a ciegas sobre la configuración de un cliente.
        var dump = await _ops.RunProbeAsync(ConfigDumpCommand, ct);
        // A non-zero exit means there is nothing to compare against, so provisioning stops here
        // before any probe for tooling or any write.
        if (dump.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                "No se pudo leer la configuración efectiva del servidor (nginx -T devolvió " +
                dump.ExitCode + "). Sin poder mirar antes de actuar, aprovisionar sería escribir a ciegas " +
                "sobre la configuración de un cliente.");
        }

        // La decisión es ESE volcado: server_name colgado de un listen :port.
        if (Serves(NginxConfigDump.Parse(dump.StandardOutput).ServerBlocks, hostname, port))
        {
            // Returning false means nothing was created, so the caller has no reason to undo
            // anything for this destination.
            return false;
        }

        // The layout is checked only after the dump shows no server block serves the name, so a
        // destination that already serves it never needs sites-* directories.
        if ((await _ops.RunProbeAsync(ToolingCommand, ct)).ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "server-site-layout-missing",
                "El servidor no tiene el layout de sitios de Nginx (sites-available/sites-enabled). El " +
                "aprovisionamiento sólo sabe operar ese layout y no adivina otro: creá el bloque server 443 " +
                "a mano o apagá la bandera de aprovisionamiento para este destino.");
        }

        // The site file, the link and the marker share this slug, which is how UndoAsync later
        // finds all three from just the hostname and port.
        var name = EndpointNames.SlugFor(hostname, port);
        var site = $"{SitesAvailable}/{name}.conf";
        var link = $"{SitesEnabled}/{name}.conf";
        var marker = MarkerPath(hostname, port);

        // 1) Marcador ANTES: si algo falla después, la reversión sabe que la conf es nuestra.
        //    Todavía sin SiteEnabledByUs, así que la reversión sólo quita un link que apunte a esta conf.
        await _ops.WriteFileAsync(marker, $"site={name}\n", false, ct);

        // 2) La conf, ANTES del ln.
        await _ops.WriteFileAsync(site, ServerBlockContent(hostname, port, files), false, ct);

        // 3) Habilitar en UN comando: ln -sfn deja el estado final que queremos y falla de forma
        //    explícita si sites-enabled no es escribible.
        var linked = await _ops.RunProbeAsync($"ln -sfn {EndpointNames.Quote(site)} {EndpointNames.Quote(link)}", ct);
        // At this point the marker and the site file exist but carry no seal, so a rollback
        // removes the site file and the marker, and the link only if it points at that file.
        if (linked.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "provisioned-vhost-not-enabled",
                $"No se pudo habilitar el bloque server recién creado (ln devolvió {linked.ExitCode}).");
        }

        // 4) El link ya está: se sella el marcador.
        await _ops.WriteFileAsync(marker, $"site={name}\n{SiteEnabledByUs}\n", false, ct);
        // True only after the seal is written; every earlier failure throws with the unsealed
        // marker still in place.
        return true;
    }

    /// <summary>Deshace SÓLO lo creado acá. Sin marcador no toca nada y devuelve false.</summary>
    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var marker = MarkerPath(hostname, port);

        // Sin marcador, el vhost no es nuestro.
        var read = await _ops.ReadTextAsync(marker, ct);
        // With no marker there is no proof this deployment created anything, so no file is
        // touched.
        if (read is null) return false;

        var name = EndpointNames.SlugFor(hostname, port);

        // ORDEN: deshabilitar, borrar, desmarcar. Un corte entre dos ops deja el marcador en su
        // lugar, así que la reversión puede volver a correr.
        //
        // El link se borra SÓLO si fuimos nosotros (SiteEnabledByUs, dentro del marcador).
        var markerContent = read.Replace("\r\n", "\n", StringComparison.Ordinal);
        // The lines are compared whole after trimming, so the seal counts even with CRLF endings
        // or stray spaces, but a substring does not.
        var enabledByUs = markerContent.Split('\n')
            .Select(l => l.Trim())
            .ToHashSet(StringComparer.Ordinal)
            .Contains(SiteEnabledByUs);
        if (enabledByUs)
        {
            // rm -f exits 0 when the link is already gone, so running the rollback again after a
            // partial one succeeds.
            var disabled = await _ops.RunProbeAsync($"rm -f {EndpointNames.Quote($"{SitesEnabled}/{name}.conf")}", ct);
            if (disabled.ExitCode != 0)
            {
                throw new TargetOperationFailedException(
                    "provisioned-vhost-not-disabled",
                    $"No se pudo deshabilitar el bloque server creado por el despliegue (rm devolvió {disabled.ExitCode}).");
            }
        }
        else
        {
            // Un corte entre el ln y el sello deja el link: si apunta a la conf que se borra abajo,
            // quedaría colgando y nginx no cargaría su configuración.
            var link = EndpointNames.Quote($"{SitesEnabled}/{name}.conf");
            var site = EndpointNames.Quote($"{SitesAvailable}/{name}.conf");
            await _ops.RunProbeAsync($"test \"$(readlink {link})\" != {site} || rm -f {link}", ct);
        }

        // El archivo se BORRA: acá no hay nada anterior que restaurar.
        var removed = await _ops.RunProbeAsync($"rm -f {EndpointNames.Quote($"{SitesAvailable}/{name}.conf")}", ct);
        if (removed.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "provisioned-vhost-not-removed",
                $"No se pudo borrar el bloque server creado por el despliegue (rm devolvió {removed.ExitCode}).");
        }

        // Por último el marcador: UndoAsync decide por ÉL.
        await _ops.RunProbeAsync($"rm -f {EndpointNames.Quote(marker)}", ct);
        return true;
    }

    /// <summary>Limpia el marcador en best-effort y no reporta nada. No toca el server block.</summary>
    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        try
        {
            // Cancellation still propagates, and every other failure is swallowed so that
            // forgetting never blocks the caller.
            await _ops.RunProbeAsync($"rm -f {EndpointNames.Quote(MarkerPath(hostname, port))}", ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }
    }

    /// <summary>Un bloque sirve el destino si escucha en el puerto y su server_name (o un alias)
    /// coincide con el hostname. Un bloque sin server_name en ese puerto también cuenta.</summary>
    public static bool Serves(IEnumerable<NginxServerBlock> blocks, string hostname, int port)
    {
        var wanted = EndpointServerName.Normalize(hostname);
        // Without this guard, a block with no server_name on the port would count as serving an
        // empty hostname.
        if (wanted.Length == 0) return false; // un destino sin hostname no lo sirve nadie
        // A block with a null ServerName on the right port counts as serving any hostname, which
        // makes Ensure a no-op there.
        return blocks.Any(b => b.Ports.Contains(port) &&
                               (b.ServerName is null ||
                                EndpointServerName.Matches(b.ServerName, wanted) ||
                                b.Aliases.Any(a => EndpointServerName.Matches(a, wanted))));
    }

    /// <summary>Contenido del vhost nuevo: listen ssl en el puerto, el server_name del destino y las
    /// rutas del certificado y la clave.</summary>
    public static string ServerBlockContent(string hostname, int port, CertificateFileSet files)
    {
        var sb = new StringBuilder();
        sb.Append("# Generado por Orbit CLM al aprovisionar el endpoint TLS de este destino.\n");
        sb.Append("# Lo crea y lo borra el plugin: si el despliegue falla, el rollback lo deshace.\n");
        sb.Append("server {\n");
        // InvariantCulture keeps the port as plain digits, for example 443 and never 4,43,
        // whatever the agent's culture is.
        sb.Append(CultureInfo.InvariantCulture, $"    listen {port} ssl;\n");
        sb.Append(CultureInfo.InvariantCulture, $"    server_name {hostname};\n");
        sb.Append(CultureInfo.InvariantCulture, $"    ssl_certificate {files.CertPath};\n");
        sb.Append(CultureInfo.InvariantCulture, $"    ssl_certificate_key {files.KeyPath};\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    /// <summary>Mismo slug que la conf, así que un despliegue nuevo de este destino encuentra el
    /// marcador.</summary>
    public static string MarkerPath(string hostname, int port)
        => $"{SitesAvailable}/{EndpointNames.SlugFor(hostname, port)}.clmprov";
}
