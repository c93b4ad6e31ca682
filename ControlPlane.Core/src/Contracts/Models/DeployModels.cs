namespace ControlPlane.Core.Contracts.Models;

/// <summary>El destino de un despliegue: tipo, sitio y el endpoint TLS que lo sirve.</summary>
public sealed record TargetBinding(string? TargetId, string TargetType, string SiteName, string Hostname, int Port);

/// <summary>Lo que el respaldo deja para el rollback: su referencia y la huella anterior, si la había.</summary>
public sealed record InstallBackup(string BackupReference, string? PreviousThumbprint);

/// <summary>El certificado a instalar; la llave privada no viaja, se lee del vault por su referencia.</summary>
public sealed record CertificateMaterial(string CertificatePem, string? ChainPem, string PrivateKeyLocationRef);

/// <summary>El certificado que el destino tiene que servir, por su SHA-256 en hexadecimal.</summary>
public sealed record ExpectedCertificate(string CertificateId, string Sha256Thumbprint);

public sealed record VerifyResult(bool Success, string? ServedThumbprint, string? Error);
