using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Clasifica el desenlace de la activación a partir del código de salida y del log del runner.
/// </summary>
public static class ReprofileActivationMarkers
{
    /// <summary>Línea que deja el runner cuando el swap quedó confirmado.</summary>
    public const string Committed = "committed at package";

    /// <summary>La reversión del swap resultó exitosa.</summary>
    public const string RolledBack = "Replacement failed;";

    /// <summary>La reversión falló.</summary>
    public const string RollbackFailed = "Agent maintenance failed";

    /// <summary>
    /// Cómo terminó realmente la activación, según los mensajes del log y el código de salida del runner.
    /// </summary>
    public static string Classify(int exitCode, string log)
    {
        // A null log counts as empty, so only the exit code can decide the outcome.
        var text = log ?? string.Empty;
        // Rollback outcomes are checked before the commit marker, so a log with both a commit line
        // and a rollback line reports the rollback.
        if (text.Contains(RollbackFailed, StringComparison.Ordinal))
            return "ROLLBACK_FAILED";
        if (text.Contains(RolledBack, StringComparison.Ordinal))
            return "ROLLED_BACK";

        // The commit marker only counts with exit code 0. With a non-zero code it falls through to
        // FAILED_BEFORE_SWAP.
        if (text.Contains(Committed, StringComparison.Ordinal) && exitCode == 0)
            return "ACTIVATED";

        if (exitCode != 0)
            return "FAILED_BEFORE_SWAP";

        // Reached on exit code 0 with no known marker in the log, so success is not assumed.
        return "UNKNOWN";
    }
}

/// <summary>Resultado de decidir la activación del paquete verificado.</summary>
/// <param name="Disposition">
/// <c>ACTIVATION_UNAVAILABLE</c>, <c>ACTIVATION_DEFERRED</c> o <c>ACTIVATION_STARTED</c>.
/// </param>
public sealed record ReprofileActivationDecision(
    string Disposition, DateTime? NotBeforeUtc, string Detail);

/// <summary>
/// Decide si un plan de activación debe arrancar ahora. Función pura: sin procesos, sin disco y sin reloj
/// global — la hora actual entra por parámetro.
/// </summary>
public static class ReprofileActivationPolicy
{
    public static ReprofileActivationDecision Decide(
        ReprofileActivationPlan? plan, string runtime, DateTime nowUtc)
    {
        // A missing plan and a blank script are treated alike. Nothing is launched, and the
        // package stays staged.
        if (plan is null || string.IsNullOrWhiteSpace(plan.Script))
            return new("ACTIVATION_UNAVAILABLE", null,
                "el control plane no mandó plan de activación: el paquete verificado queda en staging");

        if (!ReprofileActivationLaunchPlan.IsSupported(runtime))
            return new("ACTIVATION_UNAVAILABLE", null,
                $"este agente no sabe activar un paquete de runtime {runtime}");

        // La ventana se evalúa acá y no se delega al runner.
        // The window start is exclusive of the past only: when NotBeforeUtc equals nowUtc,
        // activation starts. A null window always starts.
        if (plan.NotBeforeUtc is { } defer && defer > nowUtc)
            return new("ACTIVATION_DEFERRED", defer,
                $"fuera de la ventana de mantenimiento: el paquete verificado espera hasta {defer:O}");

        return new("ACTIVATION_STARTED", null,
            "dentro de la ventana de mantenimiento");
    }
}

/// <summary>
/// Lanzamiento destacado del runner de activación.
/// </summary>
/// <param name="FileName">
/// Ejecutable: <c>systemd-run</c> en linux, <c>powershell.exe</c> en windows.
/// </param>
public sealed record ReprofileActivationLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    TimeSpan? AwaitExitWithin = null);

/// <summary>
/// Arma el lanzamiento del runner según el runtime del paquete.
/// </summary>
public static class ReprofileActivationLaunchPlan
{
    public const string WindowsRuntime = "win-x64";
    public const string LinuxRuntime = "linux-x64";

    /// <summary>
    /// Only the Linux launch gets this exit budget, because systemd-run hands the work to a
    /// transient unit and should return quickly.
    /// </summary>
    public static readonly TimeSpan LauncherExitBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This must match the arms of For. Decide checks it first, so For's throw is reached only when
    /// the check is bypassed.
    /// </summary>
    public static bool IsSupported(string runtime)
        => runtime is WindowsRuntime or LinuxRuntime;

    public static ReprofileActivationLaunch For(string runtime, string runnerPath, string unitName)
        => runtime switch
        {
            WindowsRuntime => new ReprofileActivationLaunch(
                "powershell.exe",
                ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", runnerPath]),
            LinuxRuntime => new ReprofileActivationLaunch(
                "systemd-run",
                ["--no-ask-password", "--unit=" + unitName, "--collect", "--property=Type=oneshot",
                    "/usr/bin/env", "bash", runnerPath],
                null,
                LauncherExitBudget),
            _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime,
                "Este agente no sabe activar un paquete de ese runtime."),
        };
}

/// <param name="LaunchGrace">Cuánto esperar vivo antes de declarar el arranque aceptado.</param>
public sealed record ReprofileActivationOptions(TimeSpan LaunchGrace)
{
    public static ReprofileActivationOptions Default { get; } = new(TimeSpan.FromSeconds(15));
}

public sealed record ReprofileActivationRecord(
    int SchemaVersion,
    string PluginProfile,
    string Version,
    int ExitCode,
    string StartedAtUtc,
    string FinishedAtUtc);
