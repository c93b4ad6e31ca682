using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

/// <summary>Instala un certificado en un tipo de destino: respaldo, instalación, recarga, verificación y rollback.</summary>
public interface ITargetInstaller
{
    string TargetType { get; }
    Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct);
    Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
    Task ReloadAsync(TargetBinding b, CancellationToken ct);
    Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct);
    Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

/// <summary>Un respaldo que necesita saber qué certificado se va a instalar.</summary>
public interface ICertificateScopedCheckpoint
{
    Task<InstallBackup> BackupAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

/// <summary>El destino sabe validar su propia configuración.</summary>
public interface ITargetConfigurationValidator
{
    Task<TargetConfigurationCheck> ValidateConfigurationAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

/// <summary>El destino sabe decir si el rollback dejó su estado como estaba antes.</summary>
public interface IRollbackStateVerifier
{
    Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

/// <summary>El respaldo deja temporales que se descartan tras un despliegue verificado.</summary>
public interface ICheckpointDisposer
{
    Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

/// <summary>Los nombres que el certificado cubre y que el destino sirve sin TLS.</summary>
public interface ICoveredNameReporter
{
    Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

/// <summary>Los cambios de completación de cadena que hizo el destino, uno por línea.</summary>
public interface IChainCompletionReporter
{
    Task<IReadOnlyList<string>> GetCompletedChainChangesAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

/// <summary>Si el endpoint del binding es el que de verdad sirve el TLS del destino.</summary>
public interface ITlsEndpointAuthority
{
    Task<bool> IsAuthoritativeEndpointAsync(TargetBinding b, CancellationToken ct);
}

/// <summary>El resultado de la validación de configuración del destino; NotRun cuando no corrió.</summary>
public sealed record TargetConfigurationCheck(bool Ran, bool Ok, string? Detail)
{
    public static TargetConfigurationCheck NotRun { get; } = new(false, true, null);
    public static TargetConfigurationCheck Passed { get; } = new(true, true, null);
    public static TargetConfigurationCheck Failed(string detail) => new(true, false, detail);
}

/// <summary>
/// Un fallo del destino: <see cref="Published"/> es el token que viaja al control plane; el mensaje,
/// la explicación larga, sólo va al log.
/// </summary>
public sealed class TargetOperationFailedException(string published, string message) : InvalidOperationException(message)
{
    public string Published { get; } = published;
}
