using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>
/// What rewriting the discovered vhosts looks like — and, just as much, what it does NOT touch.
///
/// <para>The plan is built from the OBSERVED state alone: this class never touches the host,
/// so the same code runs against a running server and a stopped one.</para>
/// </summary>
public sealed record VhostRewritePlan(
    IReadOnlyList<VhostRewrite> ToRewrite,
    IReadOnlyList<ApacheVirtualHost> SkippedMoreSpecific,
    IReadOnlyList<string> CoveredNamesWithoutTls,
    string? RefusalReason = null,
    // The TLS vhosts whose certificate can be adopted, folded from the same observation the
    // plan is built from.
    IReadOnlyList<SitioAdoptable>? Adoptables = null);

public static class ApacheVhostRewritePlan
{
    /// <summary>
    /// Refusal reason: a TLS vhost the distributed certificate does not cover already serves
    /// the certificate or key file being distributed. Rewriting would cut that site over.
    /// </summary>
    public const string SharedPathRefusal = "vhost-path-shared-with-uncovered-name";

    // Classifies every discovered vhost and splits the ones to rewrite from the ones left
    // alone; the whole group first passes the shared-path gate (SharedPathRefusal).
    public static VhostRewritePlan Build(
        IReadOnlyList<(ApacheVirtualHost Vhost, VhostTlsDirectives? Tls)> vhosts,
        IReadOnlyList<string> certificateNames,
        string canonicalName,
        string certificateFile,
        string certificateKeyFile,
        string? hostnameDelDestino = null)
    {
        // Shared-path gate: TLS vhosts OUTSIDE the distributed certificate's coverage that
        // serve the very certificate file or key being distributed would be cut over by the
        // rewrite, so the whole plan is refused.
        foreach (var vhost in vhosts)
        {
            // A vhost counts as covered when any one of its names is covered; only vhosts with no
            // covered name can trip the gate.
            if (CoversAnyNameOf(certificateNames, vhost.Vhost)) continue;
            // A vhost without TLS serves no certificate file, so it cannot share one.
            if (vhost.Tls is null) continue;
            // Paths are compared after normalization, so "/etc//ssl/./a.pem" and "/etc/ssl/a.pem"
            // count as the same file.
            if (SamePath(vhost.Tls.CertificateFile, certificateFile)
                || SamePath(vhost.Tls.CertificateKeyFile, certificateKeyFile))
            {
                // Refusal empties every list, so a refused plan rewrites, skips and adopts
                // nothing.
                return new VhostRewritePlan(
                    Array.Empty<VhostRewrite>(), Array.Empty<ApacheVirtualHost>(),
                    Array.Empty<string>(), SharedPathRefusal, Array.Empty<SitioAdoptable>());
            }
        }

        var rewrites = new List<VhostRewrite>();
        var skipped = new List<ApacheVirtualHost>();
        var adoptables = new List<SitioAdoptable>();

        // Each vhost is classified from its observed state.
        var clasificados = vhosts
            .Select(e => (e.Vhost, e.Tls, Estado: SitiosCubiertos.Clasificar(
                Observado(e.Vhost, e.Tls), certificateNames, hostnameDelDestino)))
            .ToArray();

        //   NoCubierto, SinTls, Ilegible → left alone
        //   Adoptable                  → reported as adoptable, not rewritten
        //   a wildcard canonical certificate where the vhost already serves a more specific
        //   one                        → SkippedMoreSpecific (reported, not rewritten)
        //   else                       → point the TLS lines at the distributed certificate → ToRewrite
        foreach (var (vhost, tls, estado) in clasificados)
        {
            // The gate above ran before classification, so a vhost skipped here may still have
            // caused a refusal.
            if (estado is EstadoDelSitio.NoCubierto or EstadoDelSitio.Ilegible or EstadoDelSitio.SinTls) continue;
            if (estado == EstadoDelSitio.Adoptable)
            {
                // Adoptable implies TLS directives were observed, which is why the null-forgiving
                // access is relied on here.
                adoptables.Add(new SitioAdoptable(vhost.ServerName, tls!.CertificateFile));
            }
            else if (AMoreSpecificCertificateAlreadyServesIt(tls!.OrbitCertificateName, canonicalName))
            {
                // Reaching this branch with a TLS-less vhost would throw on the dereference; only
                // the SinTls skip above keeps tls non-null.
                skipped.Add(vhost);
            }
            else
            {
                rewrites.Add(new VhostRewrite(vhost, tls));
            }
        }

        // A name the distributed certificate covers that is ALREADY served by a TLS vhost
        // needs nothing.
        var namesWithTls = clasificados
            .Where(e => e.Estado is EstadoDelSitio.Gestionado or EstadoDelSitio.Adoptable)
            .SelectMany(e => NamesOf(e.Vhost))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Names the certificate covers that only a vhost without TLS answers for.
        string[] coveredWithoutTls = clasificados
            .Where(e => e.Estado == EstadoDelSitio.SinTls)
            .SelectMany(e => NamesOf(e.Vhost))
            .Where(n => CertificateEndpointSelection.Covers(certificateNames, n)
                && !namesWithTls.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // RefusalReason stays null here, which is what tells a usable plan from a refused one.
        return new VhostRewritePlan(rewrites, skipped, coveredWithoutTls,
            Adoptables: adoptables);
    }

    // The classifier's view of a vhost: its name, its TLS directives and every name it answers for.
    private static SitioObservado Observado(ApacheVirtualHost vhost, VhostTlsDirectives? tls)
    {
        DirectivasTls? directivas = tls is null
            ? null
            : new DirectivasTls(tls.CertificateFile, tls.OrbitCertificateName);
        // The names are materialized into a collection so the classifier sees a fixed snapshot
        // rather than a lazy sequence.
        return new SitioObservado(vhost.ServerName, directivas, [.. NamesOf(vhost)]);
    }

    /// <summary>Every name a vhost answers for: ServerName plus its ServerAliases.</summary>
    private static IEnumerable<string> NamesOf(ApacheVirtualHost vhost)
        => new[] { vhost.ServerName }.Concat(vhost.Aliases);

    private static bool CoversAnyNameOf(IReadOnlyList<string> certificateNames, ApacheVirtualHost vhost)
        => NamesOf(vhost).Any(n => CertificateEndpointSelection.Covers(certificateNames, n));

    /// <summary>
    /// With canonical "wildcard.example" and marker "api.example", a vhost is skipped; with marker
    /// "wildcard.other" it is rewritten.
    /// </summary>
    private static bool AMoreSpecificCertificateAlreadyServesIt(
        string? marker, string canonicalName)
    {
        // No marker means the vhost serves nothing this agent recognizes, so it is rewritten.
        if (marker is null) return false;
        // serves the canonical certificate itself (it is merely failing to load)
        if (string.Equals(marker, canonicalName, StringComparison.OrdinalIgnoreCase)) return false;
        // the canonical certificate is wildcard-led and this vhost already serves a concrete,
        // more specific chain → more specific coverage wins, not our business.
        return canonicalName.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase)
            && !marker.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null observed path never matches, so a vhost missing a certificate or key line cannot
    /// trigger the refusal through it.
    /// </summary>
    private static bool SamePath(string? a, string? b)
        => a is not null && string.Equals(NormalizePosixPath(a), NormalizePosixPath(b), StringComparison.Ordinal);

    private static string NormalizePosixPath(string path)
    {
        var trimmed = path.Trim();
        // Empty segments are dropped, collapsing repeated slashes; ".." is kept as is, so
        // "/a/b/../c" and "/a/c" stay different.
        var segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != ".");
        // A leading slash is preserved so that an absolute and a relative path to the same name
        // are not equal.
        return (trimmed.StartsWith('/') ? "/" : "") + string.Join('/', segments);
    }
}
