namespace ControlPlane.Core.Domain;

public static class CertificateEndpointSelection
{
    /// <summary>
    /// Si un certificado con esos nombres cubre el host: igualdad sin distinguir mayúsculas, o un
    /// <c>*.</c> que cubre exactamente una etiqueta más.
    /// </summary>
    public static bool Covers(IReadOnlyList<string> certificateNames, string name)
    {
        var host = name.Trim().TrimEnd('.');
        return certificateNames.Any(n =>
        {
            var cert = n.Trim().TrimEnd('.');
            if (string.Equals(cert, host, StringComparison.OrdinalIgnoreCase)) return true;
            if (!cert.StartsWith("*.", StringComparison.Ordinal)) return false;
            var dot = host.IndexOf('.');
            return dot > 0 && !host.StartsWith('*') && string.Equals(host[dot..], cert[1..], StringComparison.OrdinalIgnoreCase);
        });
    }
}
