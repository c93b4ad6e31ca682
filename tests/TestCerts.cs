/*
 * Creates short-lived self-signed RSA certificates for tests and returns them as certificate PEM,
 * private-key PEM, an uppercase hex SHA-256 fingerprint of the DER bytes, and a loaded
 * X509Certificate2. Sha256Of computes the same fingerprint from PEM text, so the two values can be
 * compared. Serve uses the loaded certificate to run a loopback TLS server.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>Certificados hechos en el momento para las pruebas.</summary>
public sealed record TestCert(string CertPem, string KeyPem, string Sha256, X509Certificate2 Cert)
{
    public static TestCert Make(string cn, string[]? dns = null, int daysFromNow = -1, int days = 30)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        // With no names given, the SAN holds only the common name.
        foreach (var d in dns ?? [cn]) san.AddDnsName(d);
        req.CertificateExtensions.Add(san.Build());
        // The default of -1 backdates the start by one day, so the certificate is already valid
        // when used.
        var from = DateTimeOffset.UtcNow.AddDays(daysFromNow);
        var cert = req.CreateSelfSigned(from, from.AddDays(days));
        var pfx = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        return new TestCert(cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem(),
            Convert.ToHexString(SHA256.HashData(cert.RawData)), pfx);
    }

    public static string Sha256Of(string pem)
    {
        using var cert = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    /// <summary>Un listener TLS en loopback que sirve este certificado a cada conexión.</summary>
    public (int Port, CancellationTokenSource Stop) Serve()
    {
        // Port 0 lets the OS choose a free port, which is read back at the end.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var stop = new CancellationTokenSource();
        stop.Token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(stop.Token);
                await using var tls = new SslStream(client.GetStream());
                // IOException from a failed handshake is ignored, so one rejected client does not
                // end the accept loop.
                try { await tls.AuthenticateAsServerAsync(Cert); } catch (IOException) { }
            }
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, stop);
    }
}
