namespace Agent.Installers.FileReload;

/// <summary>
/// The TLS directives read from a vhost block of the Apache configuration — the read-only
/// counterpart of <see cref="ApacheVhostTlsDirectives"/>, which writes them.
/// </summary>
public sealed record VhostTlsDirectives(
    string? CertificateFile,
    string? CertificateKeyFile,
    string? CertificateChainFile,
    string? OrbitCertificateName);
