namespace Agent.Installers.FileReload;

/// <summary>
/// The actual rewrite of the discovered vhosts: their TLS directives repointed at the
/// distributed certificate — each on its own configuration line, untouched file otherwise.
///
/// <para>All the plumbing lives in the generic <see cref="ConfigBlockRewriter"/>: this class
/// owns only what is Apache's: the vhost syntax.</para>
/// </summary>
public sealed class ApacheVhostRewriter
{
    private readonly IFileReloadOps _ops;

    public ApacheVhostRewriter(IFileReloadOps ops)
    {
        _ops = ops;
    }

    /// <summary>
    /// One marker per hostname and port, so undo and forget address exactly the rewrite that
    /// ApplyAsync made for that endpoint.
    /// </summary>
    public static string MarkerPath(string hostname, int port)
        => $"{StateDirectory}/{ApacheEndpointProvisioner.VhostName(hostname, port)}.clmvhosts";

    public Task ApplyAsync(
        string hostname, int port,
        IReadOnlyList<VhostRewrite> rewrites,
        string certificateFile, string certificateKeyFile, string canonicalName,
        CancellationToken ct)
    {
        // Each vhost's TLS directives rewritten in place, matched by the line the planned
        // observation read.
        var rewriter = new ConfigBlockRewriter(_ops);
        // Each block is located by file and line as observed when planning; an edit to the file
        // between planning and applying can move those lines.
        return rewriter.ApplyAsync(
            MarkerPath(hostname, port),
            [.. rewrites.Select(
                r => new BloqueAEscribir(r.Vhost.ConfigFile, r.Vhost.ConfigLine))],
            (text, line) => ApacheVhostTlsDirectives.Rewrite(
                text, line, certificateFile, certificateKeyFile, canonicalName),
            ct);
    }

    /// <summary>
    /// Undo and forget go through the same marker path as apply, so the hostname and port must
    /// match the ones used when applying.
    /// </summary>
    public Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).UndoAsync(MarkerPath(hostname, port), ct);

    public Task ForgetAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).ForgetAsync(MarkerPath(hostname, port), ct);

    /// <summary>Where the rewriter keeps its markers.</summary>
    public const string StateDirectory = "/etc/orbit/state";
}
