using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Puerto del cliente de Kubernetes (Secrets de TLS). La implementación real es
/// <see cref="KubernetesClient"/>.
/// </summary>
public interface IKubernetesClient
{
    /// <summary>
    /// PEM del certificado en uso hoy en el Secret TLS, o <c>null</c> si el Secret no existe.
    /// </summary>
    Task<string?> GetSecretCertificatePemAsync(KubernetesConnection conn, CancellationToken ct);

    /// <summary>
    /// Crea el Secret TLS o sustituye sus datos. Debe usar <c>resourceVersion</c> de forma que la
    /// modificación concurrente falle.
    /// </summary>
    Task UpsertTlsSecretAsync(KubernetesConnection conn, string certChainPem, string privateKeyPem, CancellationToken ct);

    /// <summary>
    /// Guarda en un archivo local los datos del Secret <b>y</b> si el Secret existía en absoluto.
    /// </summary>
    Task BackupSecretAsync(KubernetesConnection conn, CancellationToken ct);

    /// <summary>
    /// Devuelve el Secret al estado del respaldo: re-crea los datos previos, o — si el Secret no
    /// existía — <b>lo borra</b>.
    /// </summary>
    Task RestoreSecretAsync(KubernetesConnection conn, CancellationToken ct);

    /// <summary>
    /// This completes only when the namespace request succeeds. Any failure surfaces as an
    /// exception, which the installer's connection tester catches and classifies into a stable
    /// code.
    /// </summary>
    Task TestConnectionAsync(KubernetesConnection conn, CancellationToken ct);
}
