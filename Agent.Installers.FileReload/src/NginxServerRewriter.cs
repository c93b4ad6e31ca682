using ControlPlane.Core.Contracts;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>Un server{} a reescribir y sus directivas TLS actuales.</summary>
public sealed record NginxServerRewrite(NginxServerBlock Bloque, NginxTlsDirectives? Actual);

/// <summary>Decisión de qué bloques se reescriben: los bloques a reescribir, los nombres que el
/// certificado cubre y quedan sin TLS, el motivo de rechazo (si lo hay) y los sitios
/// adoptables.</summary>
public sealed record NginxRewritePlan(
    IReadOnlyList<NginxServerRewrite> ToRewrite,
    IReadOnlyList<string> CoveredNamesWithoutTls,
    string? RefusalReason,
    IReadOnlyList<SitioAdoptable> Adoptables);

public static class NginxServerRewritePlan
{
    /// <param name="bloques">Bloques parseados de la configuración efectiva con sus directivas TLS.</param>
    /// <param name="nombresDelCertificado">Nombres del certificado activo.</param>
    /// <param name="canonicalName">Nombre DNS canónico del despliegue.</param>
    /// <param name="certificateFile">Ruta del certificado que sirve el despliegue.</param>
    /// <param name="certificateKeyFile">Ruta de la clave privada.</param>
    /// <param name="hostnameDelDestino">Hostname del destino.</param>
    public static NginxRewritePlan Build(
        IReadOnlyList<(NginxServerBlock Bloque, NginxTlsDirectives? Tls)> bloques,
        IReadOnlyList<string> nombresDelCertificado,
        string canonicalName,
        string certificateFile,
        string certificateKeyFile,
        string hostnameDelDestino)
    {
        ArgumentNullException.ThrowIfNull(bloques);
        // This check runs before any classification: one uncovered block that shares the cert or
        // key path rejects the whole batch with no partial plan.
        foreach (var (bloque, tls) in bloques)
        {
            if (Cubre(nombresDelCertificado, bloque)) continue;
            // A block without TLS has no path that could be shared, so it cannot cause a refusal.
            if (tls is null) continue;
            // Un bloque que el certificado no cubre apunta a la misma ruta: reescribirla le
            // cambiaría el certificado a un nombre no cubierto.
            if (!MismaRuta(tls.CertificateFile, certificateFile) &&
                !MismaRuta(tls.CertificateKeyFile, certificateKeyFile)) continue;
            // Every list is empty when a refusal reason is set, so callers must read RefusalReason
            // before acting on the lists.
            return new NginxRewritePlan([], [], "vhost-path-shared-with-uncovered-name", []);
        }

        // Clasificación ÚNICA del lote: cada estado se decide acá y se consume abajo.
        var clasificados = bloques
            .Select(e => (e.Bloque, e.Tls, Estado: SitiosCubiertos.Clasificar(
                Observado(e.Bloque, e.Tls), nombresDelCertificado, hostnameDelDestino)))
            .ToArray();

        var aReescribir = new List<NginxServerRewrite>();
        var adoptables = new List<SitioAdoptable>();
        foreach (var (bloque, tls, estado) in clasificados)
        {
            // Only states that this switch does not list reach the rewrite list, so any new state
            // is rewritten by default unless a case is added here.
            switch (estado)
            {
                case EstadoDelSitio.NoCubierto:
                case EstadoDelSitio.SinTls:
                case EstadoDelSitio.Ilegible:
                    continue;
                case EstadoDelSitio.Adoptable:
                    // The null-forgiving operator assumes that Clasificar returns Adoptable only
                    // for a block that has TLS directives.
                    adoptables.Add(new SitioAdoptable(bloque.ServerName, tls!.CertificateFile));
                    continue;
            }
            aReescribir.Add(new NginxServerRewrite(bloque, tls));
        }

        // Un nombre que un bloque con TLS ya entrega no cuenta como pendiente aunque un bloque
        // sin TLS lo repita.
        var covered = clasificados
            .Where(e => e.Estado is EstadoDelSitio.Gestionado or EstadoDelSitio.Adoptable)
            .SelectMany(e => NombresDe(e.Bloque))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These are names the certificate covers that appear only in blocks without TLS; each is
        // reported once, compared ignoring case.
        var unresolved = clasificados
            .Where(e => e.Estado == EstadoDelSitio.SinTls)
            .SelectMany(e => NombresDe(e.Bloque))
            .Where(n => CertificateEndpointSelection.Covers(nombresDelCertificado, n))
            .Where(n => !covered.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // RefusalReason null marks a plan that may be applied, even when ToRewrite is empty.
        return new NginxRewritePlan(aReescribir, unresolved, null, adoptables);
    }

    private static SitioObservado Observado(NginxServerBlock bloque, NginxTlsDirectives? tls)
        => new(
            bloque.ServerName ?? string.Empty,
            tls is null ? null : new DirectivasTls(tls.CertificateFile, tls.OrbitCertificateName),
            [.. NombresDe(bloque)]);

    /// <summary>Los nombres declarados para el bloque: server_name y alias. Sin server_name,
    /// ninguno.</summary>
    private static IEnumerable<string> NombresDe(NginxServerBlock bloque)
    {
        // A block with no server_name contributes no names, so it is never covered and never
        // counts toward pending names.
        if (bloque.ServerName is null) yield break;
        yield return bloque.ServerName;
        foreach (var alias in bloque.Aliases) yield return alias;
    }

    private static bool Cubre(IReadOnlyList<string> nombresDelCertificado, NginxServerBlock bloque)
        => NombresDe(bloque).Any(n => CertificateEndpointSelection.Covers(nombresDelCertificado, n));

    /// <summary>Comparación de rutas tras normalizarlas.</summary>
    private static bool MismaRuta(string? a, string? b)
        => a is not null && string.Equals(Normalizar(a), Normalizar(b), StringComparison.Ordinal);

    /// <summary>Quita espacios alrededor, barras repetidas y segmentos ".".</summary>
    private static string Normalizar(string path)
    {
        // Example: " /etc//nginx/./certs/a.pem " becomes "/etc/nginx/certs/a.pem"; ".." segments
        // are kept as they are, not resolved.
        var t = path.Trim();
        var rooted = t.StartsWith('/');
        var parts = t.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != ".");
        // A leading slash is kept, so "/a/b" and "a/b" do not compare as equal.
        return (rooted ? "/" : "") + string.Join('/', parts);
    }
}

/// <summary>Reescritura de las directivas TLS de nginx con backup y restauración
/// (ConfigBlockRewriter).</summary>
public sealed class NginxServerRewriter(IFileReloadOps ops)
{
    private IFileReloadOps _ops = ops;

    /// <summary>El marcador vive en el estado del agente, fuera de la configuración de nginx.</summary>
    public static string MarkerPath(string hostname, int port)
        => $"/etc/orbit/state/{EndpointNames.SlugFor(hostname, port)}.clmnginx";

    /// <summary>Reescribe las directivas TLS de los bloques del plan hacia el certificado y la clave
    /// del despliegue.</summary>
    public Task ApplyAsync(
        string hostname,
        int port,
        IReadOnlyList<NginxServerRewrite> rewrites,
        string certificateFile,
        string certificateKeyFile,
        string canonicalName,
        CancellationToken ct)
        => new ConfigBlockRewriter(_ops).ApplyAsync(
            MarkerPath(hostname, port),
            rewrites
                .Select(r => new BloqueAEscribir(r.Bloque.ConfigFile, r.Bloque.ConfigLine))
                .ToArray(),
            (text, line) => NginxServerTlsDirectives.Rewrite(
                text, line, certificateFile, certificateKeyFile, canonicalName),
            ct);

    /// <summary>
    /// Undo and Forget build the same marker path from hostname and port as ApplyAsync, so they
    /// must receive the same pair that was used to apply.
    /// </summary>
    public Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).UndoAsync(MarkerPath(hostname, port), ct);

    public Task ForgetAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).ForgetAsync(MarkerPath(hostname, port), ct);
}
