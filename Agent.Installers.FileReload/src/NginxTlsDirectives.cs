using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>Directivas TLS de un bloque server: rutas del certificado y de la clave, y el nombre
/// del certificado.</summary>
public sealed record NginxTlsDirectives(
    string CertificateFile,
    string CertificateKeyFile,
    string OrbitCertificateName);
