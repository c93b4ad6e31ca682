using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FileReload;

/// <summary>
/// Instalador de TargetInstaller para destinos que se recargan copiando ficheros a un
/// servidor remoto: Apache, Nginx y HAProxy. Los tres comparten esta lógica y sólo
/// difieren en los comandos por defecto y en cómo se apunta al certificado.
///
/// <para>
/// Las conexiones se leen del vault del plugin; este plugin no guarda ninguna. La clave
/// privada se lee del lease del vault y se escribe en el servidor administrado como
/// fichero sensible.
/// </para>
/// </summary>
public sealed class FileReloadTargetInstaller : ITargetInstaller, IRollbackStateVerifier, IConnectionTester, ICheckpointDisposer, ITargetConfigurationValidator, ICertificateScopedCheckpoint, ICoveredNameReporter
{
    private readonly IFileReloadOpsFactory _opsFactory;
    private readonly IPluginVault _vault;
    private readonly string _targetType;

    public FileReloadTargetInstaller(string targetType, IFileReloadOpsFactory opsFactory, IPluginVault vault)
    {
        _targetType = targetType;
        _opsFactory = opsFactory;
        _vault = vault;
    }

    public string TargetType => _targetType;

    /// <summary>
    /// HAProxy lee certificado, cadena y llave de un único bundle, en ese orden. Es la única
    /// razón por la que existe esta distinción.
    /// </summary>
    private bool EsBundleUnico =>
        string.Equals(_targetType, "HAProxy", StringComparison.OrdinalIgnoreCase);

    /// <summary>El destino es Apache: el vhost que apunta al archivo es quien cambia.</summary>
    private bool EsApache =>
        string.Equals(_targetType, "Apache", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mismo patrón que <see cref="EsApache"/> para Nginx.</summary>
    private bool EsNginx =>
        string.Equals(_targetType, "Nginx", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mismo patrón que <see cref="EsApache"/> para HAProxy.</summary>
    private bool EsHAProxy =>
        string.Equals(_targetType, "HAProxy", StringComparison.OrdinalIgnoreCase);

    private Task<FileReloadConnection> ConnAsync(TargetBinding b, CancellationToken ct) =>
        FileReloadConnectionSource.ReadAsync(_vault, _targetType, b.SiteName, ct);

    /// <summary>Los archivos a respaldar, sin repetir el de la llave.</summary>
    private static IEnumerable<string> Paths(CertificateFileSet files)
    {
        // Ordinal comparison drops exact duplicates only. In the single HAProxy bundle CertPath
        // equals KeyPath, so the bundle is backed up, restored or discarded once rather than
        // twice.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (seen.Add(files.CertPath)) yield return files.CertPath;
        if (seen.Add(files.KeyPath)) yield return files.KeyPath;
        // ChainPath is null when the chain is not kept in its own file, and then it is not part of
        // the backup set.
        if (files.ChainPath != null && seen.Add(files.ChainPath)) yield return files.ChainPath;
    }

    public Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct) =>
        BackupCoreAsync(b, null, ct);

    public Task<InstallBackup> BackupAsync(TargetBinding b, CertificateMaterial material,
        CancellationToken ct) =>
        BackupCoreAsync(b, material, ct);

    /// <summary>Núcleo común de los dos respaldos.</summary>
    /// <remarks>
    /// Sin material el respaldo cubre las rutas configuradas; con él queda acotado al
    /// certificado que se va a instalar, que bajo el layout canónico es lo único que permite
    /// saber qué archivo se va a reemplazar.
    /// </remarks>
    private async Task<InstallBackup> BackupCoreAsync(TargetBinding b,
        CertificateMaterial? material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);

        // Con el layout canónico el nombre del archivo lo decide el producto. Sin material no
        // hay de dónde sacar ese nombre en el respaldo, así que se falla por nombre.
        if (conn.UsesCanonicalPaths && material is null)
        {
            throw new TargetOperationFailedException(
                "satellite-too-old-for-target",
                "Este destino delega en el producto el nombre del archivo, así que el respaldo " +
                "necesita saber qué certificado se va a instalar. El Satellite que lo despacha " +
                "es anterior a esa capacidad.");
        }

        // The guard above has already thrown for a canonical layout with no material, so material
        // is non-null whenever the null-forgiving operator is reached.
        var canonicalName = conn.UsesCanonicalPaths
            ? CanonicalCertificatePaths.NameFor(material!.CertificatePem)
            : null;
        // Mismas rutas que usará el despliegue.
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName ?? string.Empty, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);

        string? prev;
        try
        {
            // En el layout canónico el archivo todavía no existe la primera vez y el resultado es null.
            prev = await ops.ReadThumbprintAsync(files.CertPath, ct);

            // El estado anterior de los archivos que este despliegue va a reemplazar.
            await ops.BackupFilesAsync(Paths(files), ct);

            // En el layout canónico la referencia lleva además el nombre del certificado, para
            // que el rollback y el descarte resuelvan las mismas rutas.
            return new InstallBackup(
                files.IsCanonical
                    ? $"filereload:{b.SiteName}{CanonicalNameTag}{canonicalName}"
                    : $"filereload:{b.SiteName}",
                prev);
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    // Separa el sitio del nombre canónico del certificado en la referencia del respaldo.
    private const string CanonicalNameTag = "|cert=";

    /// <summary>
    /// Nombre del certificado bajo el layout canónico que registró el respaldo, o null si
    /// la referencia no lo lleva.
    /// </summary>
    private static string? CanonicalNameOf(InstallBackup backup)
    {
        // LastIndexOf takes the text after the last tag, so the reference
        // "filereload:web|cert=abc" yields "abc". A reference with no tag yields null, which
        // callers turn into an empty name for the non-canonical layout.
        var at = backup.BackupReference.LastIndexOf(CanonicalNameTag, StringComparison.Ordinal);
        return at < 0 ? null : backup.BackupReference[(at + CanonicalNameTag.Length)..];
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Con el layout canónico el nombre del archivo se deriva del certificado.
        var canonicalName = conn.UsesCanonicalPaths
            ? CanonicalCertificatePaths.NameFor(material.CertificatePem)
            : string.Empty;
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            var keyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

            // Los planes se calculan antes de modificar nada, para poder negarse sin haber
            // escrito en el servidor.
            var provisioner = ProvisionerFor(conn, ops);
            // Both the Apache plan and the Nginx plan only read from the server. Any refusal is
            // therefore thrown before EnsureDirectoriesAsync or any write runs.
            VhostRewritePlan? plan = files.IsCanonical && EsApache
                ? await PlanVhostsAsync(ops, material, canonicalName, files, b.Hostname, ct)
                : null;

            var refusal = plan?.RefusalReason;
            if (refusal is not null)
                throw new TargetOperationFailedException(
                    "path-shared-with-uncovered-site",
                    $"{refusal}: hay un vhost que este certificado NO cubre apuntando a la ruta que " +
                    "este despliegue iba a escribir. Escribirla le cambiaría el certificado a un sitio " +
                    "que nadie nombró. No se modificó nada en el servidor.");

            NginxRewritePlan? planNginx = files.IsCanonical && EsNginx
                ? await PlanServerBlocksAsync(ops, material, canonicalName, files, b.Hostname, ct)
                : null;
            var refusalNginx = planNginx?.RefusalReason;
            if (refusalNginx is not null)
                throw new TargetOperationFailedException(
                    "path-shared-with-uncovered-site",
                    $"{refusalNginx}: hay un bloque `server` que este certificado NO cubre apuntando a la " +
                    "ruta que este despliegue iba a escribir. Escribirla le cambiaría el certificado a un " +
                    "sitio que nadie nombró. No se modificó nada en el servidor.");

            // The directories must exist before the writes below. Outside the canonical layout
            // this call returns without doing anything.
            await EnsureDirectoriesAsync(ops, files, ct);

            // Equal paths mean the single bundle. Only here are certificate, chain and key joined
            // with "\n" into one sensitive file.
            if (string.Equals(files.CertPath, files.KeyPath, StringComparison.Ordinal))
            {
                // certificado, cadena y llave en el mismo archivo: el orden que exige HAProxy.
                var parts = new List<string> { material.CertificatePem };
                // An empty or null chain is left out, so the bundle is just the certificate
                // followed by the key.
                if (!string.IsNullOrEmpty(material.ChainPem)) parts.Add(material.ChainPem);
                parts.Add(keyPem!);
                await ops.WriteFileAsync(files.CertPath, string.Join("\n", parts), sensitive: true, ct);
            }
            else
            {
                // The key is written before the certificate, and always as a sensitive file.
                await ops.WriteFileAsync(files.KeyPath, keyPem!, sensitive: true, ct);
                // Sin ruta de cadena la cadena viaja en el certificado. Con ella, la cadena va
                // en su propio archivo.
                if (files.ChainPath is null)
                {
                    // C# concatenation treats a null ChainPem as empty, so with no chain this
                    // writes the certificate followed by a newline.
                    await ops.WriteFileAsync(files.CertPath,
                        material.CertificatePem + "\n" + material.ChainPem, sensitive: false, ct);
                }
                else
                {
                    await ops.WriteFileAsync(files.CertPath, material.CertificatePem, sensitive: false, ct);
                    // With a chain path but no chain, the chain file is not written and keeps its
                    // previous content.
                    if (!string.IsNullOrEmpty(material.ChainPem))
                        await ops.WriteFileAsync(files.ChainPath, material.ChainPem, sensitive: false, ct);
                }
            }

            // The vhost and server-block rewrites run only after the files exist, so the rewritten
            // directives point at files that are already on disk.
            if (plan is not null)
            {
                await new ApacheVhostRewriter(ops).ApplyAsync(
                    b.Hostname, b.Port, plan.ToRewrite, files.CertPath, files.KeyPath, canonicalName, ct);
            }

            if (planNginx is not null)
            {
                await new NginxServerRewriter(ops).ApplyAsync(
                    b.Hostname, b.Port, planNginx.ToRewrite, files.CertPath, files.KeyPath, canonicalName, ct);
            }

            // HAProxy: los binds TLS se reescriben para que apunten al bundle recién escrito.
            if (files.IsCanonical && EsHAProxy)
            {
                // The HAProxy binds are rewritten only under the canonical layout. Outside it the
                // configured path is written in place and nothing is repointed.
                await ReescribirBindsAsync(ops, conn, b, material, files, ct);
            }

            // Lo último, a propósito: un vhost añadido que apuntara a un archivo que aún no
            // existe sería un vhost que no arranca.
            if (provisioner is not null)
                await provisioner.EnsureAsync(b.Hostname, b.Port, files, ct);
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    /// <summary>
    /// Los nombres que este certificado cubre y que el servidor atiende sin TLS, tomados del
    /// mismo plan que usa la instalación. Sólo aplica a Apache y Nginx bajo el layout canónico.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // For HAProxy and for non-canonical connections this returns an empty list without opening
        // a session.
        if (!conn.UsesCanonicalPaths || (!EsApache && !EsNginx)) return Array.Empty<string>();

        var canonicalName = CanonicalCertificatePaths.NameFor(material.CertificatePem);
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            // The same planning methods as InstallAsync are used, so the reported names match what
            // an install would do.
            return EsApache
                ? (await PlanVhostsAsync(ops, material, canonicalName, files, b.Hostname, ct)).CoveredNamesWithoutTls
                : (await PlanServerBlocksAsync(ops, material, canonicalName, files, b.Hostname, ct)).CoveredNamesWithoutTls;
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    /// <summary>
    /// Pide a Apache sus vhosts y, para cada uno, lee el documento de configuración que lo
    /// contiene, para construir el plan de reescritura.
    /// </summary>
    private static async Task<VhostRewritePlan> PlanVhostsAsync(
        IFileReloadOps ops, CertificateMaterial material, string canonicalName,
        CertificateFileSet files, string? hostnameDelDestino, CancellationToken ct)
    {
        // Stderr is discarded, and only the exit code decides whether the vhost dump can be
        // trusted.
        var salida = await ops.RunProbeAsync("apache2ctl -S 2>/dev/null", ct);
        if (salida.ExitCode != 0)
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                $"No se pudo leer la configuración de vhosts del servidor (apache2ctl -S devolvió " +
                $"{salida.ExitCode}). Sin poder mirar antes de actuar, reescribir sería editar a " +
                "ciegas la configuración de un cliente.");

        var vhosts = new List<(ApacheVirtualHost Vhost, VhostTlsDirectives? Tls)>();
        foreach (var vhost in ApacheVirtualHostDump.Parse(salida.StandardOutput))
        {
            var texto = await ops.ReadTextAsync(vhost.ConfigFile, ct);
            // A configuration file that cannot be read still keeps its vhost in the list, but with
            // null TLS directives, and it is left to the plan to handle.
            vhosts.Add((vhost, texto is null ? null : ApacheVhostTlsDirectives.Read(texto, vhost.ConfigLine)));
        }

        return ApacheVhostRewritePlan.Build(vhosts, NamesOf(material.CertificatePem),
            canonicalName, files.CertPath, files.KeyPath, hostnameDelDestino);
    }

    /// <summary>
    /// Pide a Nginx sus bloques `server` y, para cada uno, lee el documento de configuración
    /// que lo contiene. Espejo de <see cref="PlanVhostsAsync"/>.
    /// </summary>
    private static async Task<NginxRewritePlan> PlanServerBlocksAsync(
        IFileReloadOps ops, CertificateMaterial material, string canonicalName,
        CertificateFileSet files, string? hostnameDelDestino, CancellationToken ct)
    {
        var salida = await ops.RunProbeAsync("nginx -T 2>/dev/null", ct);
        if (salida.ExitCode != 0)
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                $"No se pudo leer la configuración del servidor (nginx -T devolvió {salida.ExitCode}). " +
                "Sin poder mirar antes de actuar, reescribir sería editar a ciegas la configuración de un cliente.");

        var bloques = new List<(NginxServerBlock Bloque, NginxTlsDirectives? Tls)>();
        foreach (var bloque in NginxConfigDump.Parse(salida.StandardOutput).ServerBlocks)
        {
            // Sólo se puede leer si se sabe qué archivo contiene el bloque.
            var texto = bloque.ConfigFile is null ? null : await ops.ReadTextAsync(bloque.ConfigFile, ct);
            bloques.Add((bloque, texto is null ? null : NginxServerTlsDirectives.Read(texto, bloque.ConfigLine)));
        }

        return NginxServerRewritePlan.Build(bloques, NamesOf(material.CertificatePem),
            canonicalName, files.CertPath, files.KeyPath, hostnameDelDestino);
    }

    /// <summary>
    /// Reescribe cada bind TLS de HAProxy que este certificado va a servir para que apunte
    /// al bundle recién escrito.
    /// </summary>
    private static async Task ReescribirBindsAsync(
        IFileReloadOps ops, FileReloadConnection conn, TargetBinding b,
        CertificateMaterial material, CertificateFileSet files, CancellationToken ct)
    {
        // An empty or blank ConfigPath falls back to the default HAProxy path, and any surrounding
        // whitespace is trimmed.
        var configPath = string.IsNullOrWhiteSpace(conn.ConfigPath)
            ? "/etc/haproxy/haproxy.cfg"
            : conn.ConfigPath.Trim();
        var texto = await ops.ReadTextAsync(configPath, ct);
        // Without a readable configuration file the binds are left untouched and no error is
        // raised.
        if (texto is null) return;

        var plan = HAProxyBindRewritePlan.Build(
            HAProxyConfigParser.Parse(texto),
            NamesOf(material.CertificatePem),
            files.CertPath,
            CanonicalCertificatePaths.Directory(conn.CertDirectory, "/etc/orbit/certs"),
            b.Port);

        // When no bind matches, ConfigBlockRewriter is never called, so no marker is created for
        // this hostname and port.
        if (plan.ToRewrite.Count == 0) return;

        var reescritor = new ConfigBlockRewriter(ops);
        var marcador = HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port);

        // Todos los binds en una sola aplicación bajo el mismo marcador.
        var bloques = new List<BloqueAEscribir>();
        // There is one block per bind line. Sharing one marker lets RollbackAsync and
        // DiscardCheckpointAsync undo or forget all of them in a single call.
        bloques.AddRange(plan.ToRewrite.Select(r => new BloqueAEscribir(configPath, r.Bind.Linea)));
        await reescritor.ApplyAsync(marcador, bloques,
            (texto, linea) => HAProxyBindRewriter.Rewrite(texto, linea, files.CertPath), ct);
    }

    /// <summary>
    /// Los nombres a los que ESTE certificado responde, con el CN primero y los DNS de la
    /// SAN detrás, sin repetir (sin distinguir mayúsculas).
    /// </summary>
    internal static IReadOnlyList<string> NamesOf(string certificatePem)
    {
        using var cert = X509Certificate2.CreateFromPem(certificatePem);
        var nombres = new List<string>();

        // CommonName: el componente cuyo tipo es el OID 2.5.4.3 (RFC 5280 §4.1.2.4), y no la
        // apariencia de la cadena del Subject.
        var commonName = cert.SubjectName
            .EnumerateRelativeDistinguishedNames(reversed: true)
            .Where(rdn => !rdn.HasMultipleElements
                && rdn.GetSingleElementType().Value == "2.5.4.3")
            .Select(rdn => rdn.GetSingleElementValue())
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (commonName is not null) nombres.Add(commonName);

        // Only DNS names from the SAN are taken. Other SAN entry types are ignored.
        nombres.AddRange(cert.Extensions
            .OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(ext => ext.EnumerateDnsNames())
            .Where(n => !string.IsNullOrWhiteSpace(n)));

        // Distinct keeps the first occurrence. A SAN entry that repeats the CN with different
        // casing is dropped, and the CN stays in first place.
        return nombres.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Crea, bajo el layout canónico, el directorio del certificado y, si es otro, el de la
    /// llave, cada uno con su modo.
    /// </summary>
    private static async Task EnsureDirectoriesAsync(
        IFileReloadOps ops, CertificateFileSet files, CancellationToken ct)
    {
        if (!files.IsCanonical) return;

        // Con certificado y llave en el mismo archivo basta un directorio; si no, el de la
        // llave se crea más restringido.
        var destinos = string.Equals(files.CertPath, files.KeyPath, StringComparison.Ordinal)
            ? new[] { (Path: DirectoryOf(files.CertPath), Mode: "0755") }
            : new[]
            {
                (Path: DirectoryOf(files.CertPath), Mode: "0755"),
                (Path: DirectoryOf(files.KeyPath), Mode: "0700"),
            };

        foreach (var (dir, mode) in destinos)
        {
            // Quote keeps each directory a single shell argument even when it contains spaces or
            // quotes.
            var mkdir = await ops.RunProbeAsync($"mkdir -p {Quote(dir)} && chmod {mode} {Quote(dir)}", ct);
            if (mkdir.ExitCode != 0)
                throw new TargetOperationFailedException(
                    "canonical-directory-not-created",
                    $"No se pudo crear el directorio '{dir}' del layout canónico (mkdir/chmod devolvió " +
                    $"{mkdir.ExitCode}). Sin él no hay dónde escribir el certificado ni la llave.");
        }
    }

    private static string DirectoryOf(string filePath)
    {
        var at = filePath.LastIndexOf('/');
        // "/etc/certs/a.pem" gives "/etc/certs", "/a.pem" gives "/", and a path with no slash also
        // gives "/".
        return at <= 0 ? "/" : filePath[..at];
    }

    /// <summary>
    /// El aprovisionador del destino, o null si la conexión no pide aprovisionar el endpoint.
    /// Lo piden la instalación y el rollback.
    /// </summary>
    private IEndpointProvisioner? ProvisionerFor(FileReloadConnection conn, IFileReloadOps ops)
    {
        if (!conn.ShouldProvisionEndpoint) return null;

        // Matching is case-insensitive after ToLowerInvariant, consistent with the EsApache,
        // EsNginx and EsHAProxy checks.
        return _targetType.ToLowerInvariant() switch
        {
            "apache" => new ApacheEndpointProvisioner(ops),
            "nginx" => new NginxEndpointProvisioner(ops),
            "haproxy" => new HAProxyEndpointProvisioner(ops),
            _ => throw new TargetOperationFailedException(
                "endpoint-provisioning-unsupported",
                $"El destino de tipo '{_targetType}' pide aprovisionar el endpoint, y eso sólo lo " +
                "saben hacer los tres productos de la familia (Apache, Nginx y HAProxy). No se " +
                "improvisa el equivalente en otro producto sobre la configuración de un cliente."),
        };
    }

    /// <summary>
    /// El aprovisionador para deshacer u olvidar; null si no se puede obtener.
    /// </summary>
    private IEndpointProvisioner? CleanupProvisionerFor(FileReloadConnection conn, IFileReloadOps ops)
    {
        // If the provisioner lookup throws InvalidOperationException, rollback and discard go
        // ahead without a provisioner instead of stopping.
        try { return ProvisionerFor(conn, ops); }
        catch (InvalidOperationException) { return null; }
    }

    // ---------------------------------------------------------------
    // Validación de configuración y recarga.
    // ---------------------------------------------------------------

    /// <summary>
    /// Ejecuta la validación de configuración del producto, si la tiene, una vez que el
    /// certificado ya está escrito en el servidor.
    /// </summary>
    public async Task<TargetConfigurationCheck> ValidateConfigurationAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var configTest = ConfigTestCommandFor(conn);
        // With no test command, for example HAProxy without an explicit command or any target set
        // to "none", validation is reported as not run.
        if (configTest is null) return TargetConfigurationCheck.NotRun;

        // Si el archivo del certificado todavía no existe, la validación no se ejecuta.
        var canonicalName = CanonicalCertificatePaths.NameFor(material.CertificatePem);
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            var preexistente = await ops.ReadTextAsync(files.CertPath, ct);
            // A missing, empty or blank certificate file counts as "not written yet", so the check
            // is reported as not run rather than as failed.
            if (string.IsNullOrWhiteSpace(preexistente)) return TargetConfigurationCheck.NotRun;

            var resultado = await ops.RunProbeAsync(configTest, ct);
            // Any nonzero exit code is a failure, and the code goes into the reason, for example
            // "config-test-exit-1".
            return resultado.ExitCode == 0
                ? TargetConfigurationCheck.Passed
                : TargetConfigurationCheck.Failed($"config-test-exit-{resultado.ExitCode}");
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            var configTest = ConfigTestCommandFor(conn);
            if (configTest is not null)
                await ops.RunConfigTestAsync(configTest, ct);

            await ops.RunReloadAsync(conn.ReloadCommand, ct);
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    /// <summary>
    /// El comando de validación: el que nombre la conexión
    /// (<see cref="FileReloadConnection.ConfigTestCommand"/>), ninguno si ésta dice "none",
    /// o el del producto por defecto.
    /// </summary>
    /// <remarks>Una cadena vacía o sólo espacios cuenta como ausente.</remarks>
    internal string? ConfigTestCommandFor(FileReloadConnection conn)
    {
        var resolved = conn.ConfigTestCommand?.Trim();
        // "none" in any casing turns validation off entirely, and the product default is not used
        // in that case.
        if (string.Equals(resolved, "none", StringComparison.OrdinalIgnoreCase)) return null;
        // A null or blank command falls back to the product default.
        return string.IsNullOrEmpty(resolved) ? DefaultConfigTestCommand(_targetType) : resolved;
    }

    /// <summary>
    /// Only Apache and Nginx have a default. Every other type, HAProxy included, gets null.
    /// </summary>
    public static string? DefaultConfigTestCommand(string targetType) => targetType.ToLowerInvariant() switch
    {
        "apache" => "apachectl configtest",
        "nginx" => "nginx -t",
        _ => null,
    };

    // ---------------------------------------------------------------
    // Verificación y rollback.
    // ---------------------------------------------------------------
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var thumbprint = await _opsFactory.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            if (thumbprint is null)
                return new VerifyResult(false, null, "tls-endpoint-no-certificate");

            // Thumbprints are compared without regard to case, so hex in upper or lower case
            // matches.
            var match = string.Equals(thumbprint, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(match, thumbprint, match ? null : "served-thumbprint-mismatch");
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException
            or TimeoutException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // A probe the satellite could not complete is not a verified mismatch. The caller's own
            // cancellation propagates.
            return new VerifyResult(false, null, TlsProbeTokens.Clasificar(ex));
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Las rutas se resuelven con el nombre que registró el respaldo.
        var conn = await ConnAsync(b, ct);
        // The paths come from the name recorded in the backup, not from the current certificate,
        // so rollback touches the same files that BackupAsync saved.
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            // The compound |= runs every undo call, and retiroAlgo becomes true if any of them
            // removed something.
            var retiroAlgo = false;
            var provisioner = CleanupProvisionerFor(conn, ops);
            if (provisioner is not null)
                retiroAlgo |= await provisioner.UndoAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsApache)
                retiroAlgo |= await new ApacheVhostRewriter(ops).UndoAsync(b.Hostname, b.Port, ct);
            if (files.IsCanonical && EsNginx)
                retiroAlgo |= await new NginxServerRewriter(ops).UndoAsync(b.Hostname, b.Port, ct);
            if (files.IsCanonical && EsHAProxy)
                retiroAlgo |= await new ConfigBlockRewriter(ops).UndoAsync(HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port), ct);

            // Primero los cambios de configuración y después los respaldos de los archivos.
            await ops.RestoreBackupsAsync(Paths(files), ct);

            // Se recarga si se deshizo algún cambio o si el certificado o la llave siguen en disco.
            var sobrante = await ops.RunProbeAsync("test -e " + Quote(files.CertPath) + " || test -e " + Quote(files.KeyPath), ct);
            if (retiroAlgo || sobrante.ExitCode == 0)
            {
                await ops.RunReloadAsync(conn.ReloadCommand, ct);
            }
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    // ---------------------------------------------------------------
    // IConnectionTester: primero la sesión de gestión y después el endpoint TLS, como
    // preguntas separadas.
    // ---------------------------------------------------------------
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target, CancellationToken ct)
    {
        FileReloadConnection conn;
        try
        {
            // The binding is built with an empty first argument, and only its type, site, hostname
            // and port matter for reading the connection.
            conn = await ConnAsync(
                new TargetBinding("", _targetType, target.SiteName, target.Hostname, target.Port), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false,
                ConnectionTestTokens.ConTipo("no-connection-record", ex),
                ServerResolved: null, EndpointResolved: null);
        }

        try
        {
            var ops = await _opsFactory.OpenAsync(conn, ct);
            try
            {
                // Running "true" shows that the session can execute commands, not merely that it
                // opened.
                var prueba = await ops.RunProbeAsync("true", ct);
                if (prueba.ExitCode != 0)
                    return new ConnectionTestResult(false,
                        ConnectionTestTokens.ConCodigo("session-opened-cannot-execute", prueba.ExitCode),
                        ServerResolved: null, EndpointResolved: null);
            }
            finally { if (ops is not null) await ops.DisposeAsync(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false,
                ConnectionTestTokens.ConTipo("management-session-not-opened", ex),
                ServerResolved: null, EndpointResolved: null);
        }

        // La sesión funciona; un endpoint TLS sin certificado o que no responde se informa
        // aparte, porque antes de la primera instalación es lo esperable.
        try
        {
            // A missing certificate gives a failed result, but the session itself was reached, so
            // EndpointTlsMudo reports EndpointResolved as true.
            return await _opsFactory.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? EndpointTlsMudo(target, "tls-endpoint-no-certificate")
                : new ConnectionTestResult(true, "session-and-endpoint-ok", ServerResolved: null, EndpointResolved: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return EndpointTlsMudo(target, TlsProbeTokens.Clasificar(ex));
        }
    }

    // La sesión funciona pero el endpoint TLS no pudo verificarse.
    private static ConnectionTestResult EndpointTlsMudo(
        ConnectionTestTarget target, string motivo) =>
        new(false,
            "La conexión con el servidor administrado funciona: el Satellite abrió la sesión y ejecutó " +
            "un comando. Lo que no responde es el endpoint TLS " + target.Hostname + ":" + target.Port +
            $" ({motivo}). Si el certificado todavía no está instalado, es lo esperable; si ya lo está, " +
            "ese puerto no está publicado hacia el Satellite.",
            ServerResolved: null, EndpointResolved: true);

    // ---------------------------------------------------------------
    /// <summary>
    /// Descarta el respaldo sin restaurar nada, y olvida los marcadores que el despliegue
    /// dejó en el aprovisionador y en la configuración del producto.
    /// </summary>
    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            // Discarding never restores anything. The backups are dropped first, and then only the
            // provisioner and rewrite markers are forgotten.
            await ops.DiscardBackupsAsync(Paths(files), ct);

            // Soltar no es deshacer: sólo limpia el registro del aprovisionador.
            var provisioner = CleanupProvisionerFor(conn, ops);
            if (provisioner is not null) await provisioner.ForgetAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsApache)
                await new ApacheVhostRewriter(ops).ForgetAsync(b.Hostname, b.Port, ct);
            if (files.IsCanonical && EsNginx)
                await new NginxServerRewriter(ops).ForgetAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsHAProxy)
                await new ConfigBlockRewriter(ops).ForgetAsync(HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port), ct);
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    // ---------------------------------------------------------------
    // IRollbackStateVerifier: el rollback se da por restaurado cuando el thumbprint del
    // certificado en disco coincide con el que registró el respaldo.
    // ---------------------------------------------------------------
    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);
        var ops = await _opsFactory.OpenAsync(conn, ct);
        try
        {
            // string.Equals treats two nulls as equal. After a first canonical install, whose
            // backup recorded null, rollback counts as restored when no thumbprint can be read.
            var actual = await ops.ReadThumbprintAsync(files.CertPath, ct);
            return string.Equals(actual, backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
        }
        finally { if (ops is not null) await ops.DisposeAsync(); }
    }

    /// <summary>
    /// Entrecomilla un valor con comilla simple para la shell POSIX.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
