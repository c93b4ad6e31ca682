using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

public sealed class DeployCertificateHandler
{
    private readonly IEnumerable<ITargetInstaller> _installers;
    private readonly Func<TimeSpan, CancellationToken, Task> _sleep;
    private readonly SecretLeaseBroker _leases;
    private readonly IServedEndpointObserver _endpointObserver;
    private readonly ILogger<DeployCertificateHandler>? _logger;

    public DeployCertificateHandler(
        IEnumerable<ITargetInstaller> installers,
        SecretLeaseBroker leases,
        IServedEndpointObserver endpointObserver,
        Func<TimeSpan, CancellationToken, Task>? sleep = null,
        ILogger<DeployCertificateHandler>? logger = null)
    {
        _installers = installers;
        _leases = leases;
        _endpointObserver = endpointObserver;
        _logger = logger;
        _sleep = sleep ?? Task.Delay;
    }

    /// Un paso que muere adentro se vuelve una línea: el texto publicado de la
    /// excepción saneada o, si no lo es, sólo el tipo de la excepción.
    private static string Detalle(Exception ex) => ex is TargetOperationFailedException saneada
        ? saneada.Published
        : "failure=" + ex.GetType().Name;

    private void Registrar(string paso, DeployCertificateCommand cmd, Exception ex)
    {
        // With no logger configured, failures are still reflected in the step list but leave no
        // log line.
        if (_logger is null) return;
        _logger.LogError(ex,
            "Despliegue sobre {Tipo} «{Sitio}» ({Host}:{Puerto}): el paso {Paso} murió con {Excepcion}. "
            + "Al control plane sólo le viaja el tipo saneado; el motivo completo es esta línea y su pila.",
            cmd.Binding.TargetType, cmd.Binding.SiteName, cmd.Binding.Hostname, cmd.Binding.Port,
            paso, ex.GetType().Name);
    }

    public async Task<AgentCommandResult> HandleAsync(DeployCertificateCommand cmd, CancellationToken ct)
    {
        // The first installer whose TargetType matches, ignoring case, wins. Duplicates after it
        // are never used.
        var installer = _installers.FirstOrDefault(i =>
            string.Equals(i.TargetType, cmd.Binding.TargetType, StringComparison.OrdinalIgnoreCase));
        if (installer is null)
            return AgentCommandResult.Fail($"destino no soportado por este agente: {cmd.Binding.TargetType}");

        var steps = new List<AgentStepResult>();

        // cada operación sobre el destino abre su propio lease de secretos,
        // con el tipo de destino y el sitio del comando.
        SecretLeaseHandle Lease(string operation, string? grantedRef = null) =>
            _leases.Open(cmd.Binding.TargetType, cmd.Binding.SiteName, operation, grantedRef);

        // preflight before anything touches the target
        DeployPreflight.Result pre;
        try
        {
            using (var lease = Lease("preflight", cmd.Material.PrivateKeyLocationRef))
            {
                // una llave ilegible no es un certificado vencido ni un par roto:
                // se registra y el preflight decide sin ella
                string? keyPem = null;
                // Cancellation is excluded so that it still aborts the preflight. Any other read
                // failure leaves keyPem null for Check to judge.
                try { keyPem = await lease.Lease.ReadAsync(cmd.Material.PrivateKeyLocationRef, ct); }
                catch (Exception keyEx) when (keyEx is not OperationCanceledException) { Registrar("Preflight/LecturaDeLaLlave", cmd, keyEx); }
                pre = DeployPreflight.Check(cmd.Material, cmd.Expected, keyPem, DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex)
        {
            Registrar("Preflight", cmd, ex);
            pre = DeployPreflight.Result.Failed(Detalle(ex));
        }
        steps.Add(new AgentStepResult("Preflight", pre.Ok, pre.Detail));
        // A failed preflight returns before any lease for backup or install is opened, so the
        // target is untouched.
        if (!pre.Ok)
            return AgentCommandResult.Fail(
                $"Preflight failed ({pre.Detail}); nothing was modified on the target.",
                steps.ToArray());

        // preflight-config-test: a destination that declares its own validation proves the
        // target accepts its current configuration before this certificate touches it. A
        // destination that declares none returns NotRun and the step is skipped. A validation
        // that could not run is recorded as a failed step and the deploy goes on.
        TargetConfigurationCheck configCheck;
        try
        {
            configCheck = await ValidateTargetConfigurationAsync(installer, cmd, Lease, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Registrar("PreflightConfigTest", cmd, ex);
            steps.Add(new AgentStepResult("PreflightConfigTest", false, $"could-not-run={ex.GetType().Name}"));
            // NotRun makes the check below skip adding a second step, so the failed could-not-run
            // step is the only record and the deploy continues.
            configCheck = TargetConfigurationCheck.NotRun;
        }
        if (configCheck.Ran)
        {
            steps.Add(new AgentStepResult("PreflightConfigTest", configCheck.Ok, configCheck.Detail));
            if (!configCheck.Ok)
                return AgentCommandResult.Fail(
                    $"Preflight config test failed ({configCheck.Detail}); nothing was modified on the target. "
                    + "La configuración del destino no pasa su propia validación y este despliegue todavía no la tocó. Si el fallo es del entorno y no de la configuración —"
                    + "el binario de validación no está en el PATH de la cuenta del Satellite (exit 127), o la configuración incluye archivos que esa cuenta no puede leer "
                    + "(exit 1)— declará 'none' en el comando de validación del destino.",
                    steps.ToArray());
        }

        // backup
        InstallBackup backup;
        try
        {
            using (Lease("backup"))
            {
                // A checkpoint-scoped installer gets the material so its backup can be tied to
                // this certificate. Otherwise only the binding is backed up.
                if (installer is ICertificateScopedCheckpoint scoped)
                    backup = await scoped.BackupAsync(cmd.Binding, cmd.Material, ct);
                else
                    backup = await installer.BackupAsync(cmd.Binding, ct);
            }
            steps.Add(new AgentStepResult("Backup", true, backup.PreviousThumbprint));
        }
        catch (Exception ex)
        {
            Registrar("Backup", cmd, ex);
            steps.Add(new AgentStepResult("Backup", false, Detalle(ex)));
            return AgentCommandResult.Fail($"Backup failed ({ex.GetType().Name}); deployment was not attempted.", steps.ToArray());
        }

        // the backup is the only route back to the prior certificate: if it cannot be
        // verified, the target is not touched.
        var checkpoint = await VerifyCheckpointAsync(installer, cmd, backup, Lease, ct);
        steps.Add(new AgentStepResult("CheckpointVerify", checkpoint.Ok, checkpoint.Detail));
        if (!checkpoint.Ok)
            return AgentCommandResult.Fail(
                $"Checkpoint could not be verified ({checkpoint.Detail}); the target was not modified.",
                steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                CheckpointVerified = false
            };

        // install + reload + verify
        var endpoints = EndpointsOf(cmd);
        var installedEndpoints = new List<DeployEndpoint>(endpoints.Count);
        // This tracks which stage was running, so the log line of a failure names Install, Reload,
        // Verify or Cierre.
        var pasoEnCurso = "Install";
        try
        {
            // Endpoints are added only after their install returns. A failure midway leaves
            // installedEndpoints holding exactly those already changed, which UnrevertedEndpoints
            // later counts.
            foreach (var endpoint in endpoints)
            {
                using (Lease("install", cmd.Material.PrivateKeyLocationRef))
                    await installer.InstallAsync(BindingFor(cmd, endpoint), cmd.Material, ct);
                installedEndpoints.Add(endpoint);
            }
            steps.Add(new AgentStepResult("Install", true, endpoints.Count > 1 ? $"endpoints={endpoints.Count}" : null));
            pasoEnCurso = "Reload";
            // Reload and the verify that follows both address cmd.Binding, not each endpoint, so
            // only the main endpoint is reloaded and checked.
            using (Lease("reload")) await installer.ReloadAsync(cmd.Binding, ct);
            steps.Add(new AgentStepResult("Reload", true));
            pasoEnCurso = "Verify";
            var verify = await VerifyServedCertificateAsync(installer, cmd, steps, Lease, ct);
            // A failed verify is turned into an exception so that it goes through the same
            // rollback path as any other failure.
            if (!verify.Success) throw new InvalidOperationException(verify.Error ?? "verify failed");
            // Everything after this point is reporting. Observation, the name report, chain
            // completion and commit each absorb their own failures, except a cancellation thrown
            // by the observer or the name reporter, which lands in the rollback.
            pasoEnCurso = "Cierre";
            // observe the endpoint itself; a failure is recorded in the step
            // list of an otherwise-successful deploy.
            var observed = await ObserveEndpointAsync(installer, cmd, steps, Lease, ct);
            // the names the certificate now covers that no binding serves over TLS
            IReadOnlyList<string> coveredNamesWithoutTls = await ReportCoveredNamesWithoutTlsAsync(installer, cmd, Lease, ct);
            await ReportChainCompletionAsync(installer, cmd, backup, steps, Lease, ct);
            // discard the checkpoint's temporaries: by here there is nothing
            // left to restore.
            steps.Add(await CommitAsync(installer, cmd, backup, Lease));
            return AgentCommandResult.Ok(steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                CheckpointVerified = true,
                ObservedEndpoint = observed,
                CoveredNamesWithoutTls = coveredNamesWithoutTls
            };
        }
        catch (Exception ex)
        {
            Registrar(pasoEnCurso, cmd, ex);
            // Cualquier fallo, también una cancelación, corre el rollback, y éste
            // usa CancellationToken.None para terminar aunque el host se cancele.
            var rollbackVerified = false;
            var rollbackCompleted = false;
            string outcome;
            try
            {
                // CancellationToken.None keeps the rollback from being cut short by the same
                // cancellation that may have triggered it.
                using (Lease("rollback"))
                    await installer.RollbackAsync(cmd.Binding, backup, CancellationToken.None);
                steps.Add(new AgentStepResult("Rollback", true, "trigger=" + Detalle(ex)));
                rollbackCompleted = true;
                // This is a provisional outcome. It is replaced when the verification below
                // throws, and it is dropped when the rollback is verified and every endpoint was
                // reached.
                outcome = $"El rollback tras {ex.GetType().Name} corrió pero no se pudo confirmar el estado anterior.";
            }
            catch (Exception rollbackEx)
            {
                Registrar("Rollback", cmd, rollbackEx);
                steps.Add(new AgentStepResult("Rollback", false, Detalle(rollbackEx)));
                outcome = $"El rollback tras {ex.GetType().Name} falló con {rollbackEx.GetType().Name}: "
                          + "el destino quedó en un estado que la plataforma no puede afirmar.";
            }

            // Si el rollback corrió, hay que comprobar lo restaurado para no
            // afirmar éxito sobre material partido.
            if (rollbackCompleted)
            {
                try
                {
                    // With no prior certificate, the probe carries the new thumbprint. Only
                    // endpointRestored matters in that case, and it is computed from the served
                    // thumbprint, not from verify.Success.
                    var expectedRestored = new ExpectedCertificate(
                        string.Empty,
                        backup.PreviousThumbprint ?? cmd.Expected.Sha256Thumbprint);
                    using (Lease("rollback-verify"))
                    {
                        var verify = await installer.VerifyAsync(cmd.Binding, expectedRestored, CancellationToken.None);
                        // No prior certificate: what must be gone is the new one.
                        var endpointRestored = backup.PreviousThumbprint is null
                            ? !string.Equals(verify.ServedThumbprint, cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase)
                            : verify.Success;
                        // «los bytes son los del checkpoint» no es «el enrutamiento es
                        // el del checkpoint». Este cierre exige los dos: un provider que
                        // restaure un binding apuntando a otro certificado no puede cerrar
                        // RollbackVerify=Ok.
                        var bindingRestored = installer is IRollbackStateVerifier verifier
                            ? await verifier.IsRollbackStateRestoredAsync(cmd.Binding, backup, CancellationToken.None)
                            : backup.PreviousThumbprint is not null
                                || (await IsAuthoritativeEndpointAsync(installer, cmd, Lease)).GetValueOrDefault();
                        rollbackVerified = endpointRestored && bindingRestored;
                        steps.Add(new AgentStepResult(
                            "RollbackVerify",
                            rollbackVerified,
                            rollbackVerified ? null : "restored-state-does-not-match-pre-install"));
                    }
                }
                catch (Exception verifyEx)
                {
                    Registrar("RollbackVerify", cmd, verifyEx);
                    steps.Add(new AgentStepResult("RollbackVerify", false, Detalle(verifyEx)));
                    outcome =
                        $"La comprobación posterior al rollback tras {ex.GetType().Name} falló con {verifyEx.GetType().Name}.";
                }
            }

            // The rollback runs once, against the command's own endpoint. Endpoints the
            // certificate was installed on elsewhere keep serving it and must be reverted by hand.
            var unreverted = UnrevertedEndpoints(cmd, installedEndpoints);
            if (unreverted > 0)
            {
                steps.Add(new AgentStepResult("RollbackReach", false, $"unreverted-endpoints={unreverted}"));
                var reach = $"El certificado nuevo ya había quedado instalado en {unreverted} endpoint(s) que el rollback "
                            + "no alcanza —corre una sola vez, contra el endpoint del destino—: siguen sirviéndolo y hay que revertirlos a mano.";
                // Si el rollback se verificó, este motivo reemplaza al de arriba; si no, se le suma.
                outcome = rollbackVerified ? reach : $"{outcome} {reach}";
                // Any endpoint left unreverted forces the command to report manual intervention,
                // even when the rollback of the main endpoint verified.
                rollbackVerified = false;
            }

            return AgentCommandResult.Fail(
                rollbackVerified
                    ? $"Deploy failed ({ex.GetType().Name}); rollback verified."
                    : $"Deploy failed ({ex.GetType().Name}); rollback was not verified.",
                steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                RollbackVerified = rollbackVerified,
                CheckpointVerified = true,
                RequiresManualIntervention = !rollbackVerified,
                ManualInterventionReason = rollbackVerified ? null : outcome
            };
        }
    }

    /// One deployment can place the certificate on more than one endpoint. When
    /// the command carries none, the endpoint its binding addresses is the one.
    private static IReadOnlyList<DeployEndpoint> EndpointsOf(DeployCertificateCommand cmd)
    {
        var main = new DeployEndpoint(cmd.Binding.SiteName, cmd.Binding.Hostname, cmd.Binding.Port);

        // A null or empty endpoint list falls back to the binding's own endpoint.
        if (cmd.Endpoints is not { Count: > 0 })
            return [main];

        // Un endpoint sin host o con un puerto fuera de rango se descarta por su
        // cuenta, sin frenar a los que sí son válidos.
        var valid = cmd.Endpoints
            .Where(e => !string.IsNullOrWhiteSpace(e.Hostname) && e.Port is > 0 and <= 65535)
            .ToArray();
        // If every listed endpoint is invalid, the binding's own endpoint is used, so at least one
        // install always happens.
        return valid.Length > 0 ? valid : [main];
    }

    /// Endpoints the rollback left still serving the new certificate: every installed
    /// endpoint other than the command's own host and port.
    private static int UnrevertedEndpoints(
        DeployCertificateCommand cmd, IReadOnlyList<DeployEndpoint> installed)
    {
        return installed.Count(e => !IsRollbackReach(cmd.Binding, e));
    }

    private static bool IsRollbackReach(TargetBinding binding, DeployEndpoint endpoint)
    {
        // The host comparison ignores case, surrounding whitespace and a trailing root dot, so
        // "Example.com." on port 443 matches "example.com" on port 443.
        return endpoint.Port == binding.Port
               && string.Equals(endpoint.Hostname?.Trim().TrimEnd('.'), binding.Hostname?.Trim().TrimEnd('.'),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// The command's binding, retargeted at one endpoint.
    private static TargetBinding BindingFor(DeployCertificateCommand cmd, DeployEndpoint endpoint)
        => cmd.Binding with
        {
            SiteName = string.IsNullOrWhiteSpace(endpoint.SiteName) ? cmd.Binding.SiteName : endpoint.SiteName,
            Hostname = endpoint.Hostname,
            Port = endpoint.Port
        };

    /// Runs the destination's own configuration validation, when it declares one.
    private static async Task<TargetConfigurationCheck> ValidateTargetConfigurationAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        if (installer is not ITargetConfigurationValidator validator) return TargetConfigurationCheck.NotRun;
        using (lease("preflight-config-test", null))
            return await validator.ValidateConfigurationAsync(cmd.Binding, cmd.Material, ct);
    }

    /// The backup has to carry a reference and match what the target serves now;
    /// otherwise it is a rollback we cannot perform.
    private async Task<DeployPreflight.Result> VerifyCheckpointAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, InstallBackup backup,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        // A blank reference is rejected before probing, because a rollback cannot be addressed
        // without one.
        if (string.IsNullOrWhiteSpace(backup.BackupReference))
            return DeployPreflight.Result.Failed("checkpoint-reference-empty");
        try
        {
            using (lease("checkpoint-verify", null))
            {
                // With no prior certificate, the probe's expected thumbprint is empty and
                // verify.Success is ignored. Only the served thumbprint is compared with the new
                // one.
                var probe = new ExpectedCertificate(string.Empty, backup.PreviousThumbprint ?? string.Empty);
                var result = await installer.VerifyAsync(cmd.Binding, probe, ct);
                // No prior certificate: the target must simply not serve the new one yet.
                var intact = backup.PreviousThumbprint is null
                    ? !string.Equals(result.ServedThumbprint, cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase)
                    : result.Success;
                return intact
                    ? DeployPreflight.Result.Passed
                    : DeployPreflight.Result.Failed("checkpoint-does-not-match-served-state");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Registrar("CheckpointVerify", cmd, ex);
            return DeployPreflight.Result.Failed("checkpoint-probe-failed=" + ex.GetType().Name);
        }
    }

    /// Un verify que falla al primer intento suele estar leyendo el estado de antes de
    /// que el reload termine; por eso se reintenta, una vez por espera.
    public static int MaximoDeReintentosDelVerify => VerifyRetryWaits.Length;

    /// Esperas antes de cada reintento, una por reintento. Suman 7 s.
    private static readonly TimeSpan[] VerifyRetryWaits =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)
    };

    /// Verifica el certificado que sirve el destino, reintentando mientras falle, y
    /// deja en la lista de pasos el resultado final.
    private async Task<VerifyResult> VerifyServedCertificateAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, List<AgentStepResult> steps,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        var retries = 0;
        // lease por intento: no se retiene durante las esperas entre reintentos
        VerifyResult verify;
        while (true)
        {
            using (lease("verify", null))
                verify = await installer.VerifyAsync(cmd.Binding, cmd.Expected, ct);

            // This gives at most 1 + MaximoDeReintentosDelVerify attempts (4 with the current
            // table), with waits of 1, 2 and 4 s in between, and no wait after the last attempt.
            if (verify.Success || retries == MaximoDeReintentosDelVerify)
                break;

            // Cancellation during a wait propagates out of the verify step. The caller then runs
            // the rollback, because its catch handles every exception.
            await _sleep(VerifyRetryWaits[retries], ct);
            retries++;
        }

        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(startedAt);

        steps.Add(new AgentStepResult("Verify", verify.Success, VerifyStepDetail(verify, retries, elapsed)));
        return verify;
    }

    /// The detail one verification leaves behind: on success, the retries it took; on
    /// failure, the thumbprint the target served instead, the error when it is already a
    /// token, or that no TLS answer came.
    public static string? VerifyStepDetail(VerifyResult verify, int retries, TimeSpan elapsed)
    {
        if (verify.Success)
            return retries == 0 ? null : $"retried-{retries}-total-{(long)elapsed.TotalMilliseconds}ms";

        if (verify.ServedThumbprint is { } servedHash) return DeployStepTokens.ConReintentos(TlsProbeTokens.HuellaDistintaCon(servedHash), retries);
        if (AgentStepDetailShape.EsToken(verify.Error)) return DeployStepTokens.ConReintentos(verify.Error!, retries);

        return DeployStepTokens.ConReintentos("no-tls-response", retries);
    }

    /// Observes the certificate the endpoint serves after the deploy.
    private async Task<ObservedTargetEndpoint?> ObserveEndpointAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, List<AgentStepResult> steps,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        // A binding whose target says it is not the authoritative endpoint has nothing
        // of its own to be observed against.
        var authoritative = await IsAuthoritativeEndpointAsync(installer, cmd, lease);
        // Only an explicit false skips the observation. A failed query (null) still observes.
        if (authoritative is false)
            return null;

        ServedCertificateObservation observation;
        // This catch also absorbs cancellation and turns it into a failed step.
        try { observation = await _endpointObserver.ObserveAsync(cmd.Binding.Hostname, cmd.Binding.Port, ct); }
        catch (Exception ex)
        {
            // Una observación fallida no rompe el despliegue: queda en la línea del paso.
            Registrar("ObserveEndpoint", cmd, ex);
            steps.Add(new AgentStepResult("ObserveEndpoint", false, Detalle(ex)));
            return null;
        }

        if (string.IsNullOrWhiteSpace(observation.ObservedRemoteAddress))
        {
            steps.Add(new AgentStepResult("ObserveEndpoint", false, "no-observed-address"));
            return null;
        }

        // A connection that did not hand us the installed certificate cannot prove
        // which certificate the endpoint is serving, and a step that reads `true`
        // must be able to carry the observed thumbprint.
        if (string.IsNullOrEmpty(observation.Sha256Thumbprint)
            || !string.Equals(observation.Sha256Thumbprint, cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(new AgentStepResult("ObserveEndpoint", false, "observed-thumbprint-is-not-the-installed-one"));
            return null;
        }

        steps.Add(new AgentStepResult("ObserveEndpoint", true, observation.ObservedRemoteAddress));
        return new ObservedTargetEndpoint(
            cmd.Binding.Hostname, cmd.Binding.Port,
            observation.ObservedRemoteAddress, observation.Sha256Thumbprint, observation.ObservedAt);
    }

    /// After the install, the names the certificate covers that no binding serves over TLS.
    /// A reporter that fails yields an empty list and the deploy goes on.
    private async Task<IReadOnlyList<string>> ReportCoveredNamesWithoutTlsAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        if (installer is not ICoveredNameReporter reporter)
            return Array.Empty<string>();
        try
        {
            using (lease("covered-name-report", null))
                return await reporter.GetCoveredNamesWithoutTlsAsync(cmd.Binding, cmd.Material, ct);
        }
        catch (Exception ex)
        {
            Registrar("CoveredNames", cmd, ex);
            return Array.Empty<string>();
        }
    }

    /// Los cambios de completación de cadena que hizo el destino, una línea de paso por
    /// cambio. Un reporter que no puede contestar no rompe el despliegue: la falla queda
    /// en la línea del paso.
    private async Task ReportChainCompletionAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, InstallBackup backup,
        List<AgentStepResult> steps, Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        if (installer is not IChainCompletionReporter reporter)
            return;
        IReadOnlyList<string> changes;
        try
        {
            using (lease("chain-completion-report", null))
                changes = await reporter.GetCompletedChainChangesAsync(cmd.Binding, backup, ct);
        }
        catch (Exception ex)
        {
            Registrar(ChainCompletionStep, cmd, ex);
            steps.Add(new AgentStepResult(ChainCompletionStep, false, Detalle(ex)));
            return;
        }
        // An empty change list adds no step at all.
        foreach (var linea in changes)
            steps.Add(new AgentStepResult(ChainCompletionStep, true, linea));
    }

    private const string ChainCompletionStep = "ChainCompletion";

    /// Whether the binding's target is the authoritative TLS endpoint: `true` when the
    /// destination does not answer the question, `null` when asking it failed.
    private async Task<bool?> IsAuthoritativeEndpointAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, Func<string, string?, SecretLeaseHandle> lease)
    {
        // An installer that cannot answer the question is presumed authoritative.
        if (installer is not ITlsEndpointAuthority authority)
            return true;
        try
        {
            using var _ = lease("endpoint-authority", null);
            // CancellationToken.None is used because this is also called during rollback
            // verification, which must finish even when the host cancels.
            return await authority.IsAuthoritativeEndpointAsync(cmd.Binding, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Un fallo al preguntar no rompe el despliegue: `null` es «sin respuesta».
            Registrar("EndpointAuthority", cmd, ex);
            return null;
        }
    }

    /// A checkpoint with temporaries discards them; one without any just hears that
    /// there was nothing to discard.
    private async Task<AgentStepResult> CommitAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, InstallBackup backup,
        Func<string, string?, SecretLeaseHandle> lease)
    {
        // This runs only after a successful verify. A failed commit is recorded but does not turn
        // the deploy into a failure, because the new certificate is already serving.
        if (installer is not ICheckpointDisposer disposer)
            return new AgentStepResult("Commit", true, "no-temporaries");
        try
        {
            using (lease("commit", null))
                await disposer.DiscardCheckpointAsync(cmd.Binding, backup, CancellationToken.None);
            return new AgentStepResult("Commit", true, "temporaries-discarded");
        }
        catch (Exception ex)
        {
            Registrar("Commit", cmd, ex);
            return new AgentStepResult("Commit", false, Detalle(ex));
        }
    }
}
