using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

/// <summary>
/// Lo que se comprueba antes de tocar el destino: que el PEM se lea, que su SHA-256 sea la huella
/// esperada, que ahora caiga dentro de su vigencia y, si la llave se pudo leer, que forme par con él.
/// </summary>
public static class DeployPreflight
{
    public sealed record Result(bool Ok, string? Detail)
    {
        public static Result Passed { get; } = new(true, null);
        public static Result Failed(string detail) => new(false, detail);
    }

    public static Result Check(CertificateMaterial material, ExpectedCertificate expected, string? keyPem, DateTimeOffset now)
    {
        X509Certificate2 cert;
        try { cert = X509Certificate2.CreateFromPem(material.CertificatePem); }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { return Result.Failed("certificate-unparsable"); }

        using (cert)
        {
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(cert.RawData)), expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
                return Result.Failed("certificate-thumbprint-mismatch");
            if (now < cert.NotBefore) return Result.Failed("certificate-not-yet-valid");
            if (now > cert.NotAfter) return Result.Failed("certificate-expired");
            // sin llave el preflight decide sólo sobre el certificado
            if (keyPem is null) return Result.Passed;
            try { using var par = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem); }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException) { return Result.Failed("private-key-does-not-match"); }
            return Result.Passed;
        }
    }
}
