namespace ControlPlane.Core.Domain;

/// <summary>Un sitio tal como se lo observó en el host: su nombre, sus directivas TLS y todos los nombres que atiende.</summary>
public sealed record SitioObservado(string Nombre, DirectivasTls? Tls, IReadOnlyList<string> Nombres);

/// <summary>Las directivas TLS observadas: el archivo del certificado y la marca con el nombre del certificado que dejó un despliegue anterior.</summary>
public sealed record DirectivasTls(string? CertificateFile, string? NombreDelCertificado);

/// <summary>Un sitio cubierto que sirve un certificado que no es nuestro.</summary>
public sealed record SitioAdoptable(string ServerName, string? CertificateFile);

public static class SitiosCubiertos
{
    /// <summary>
    /// NoCubierto si el certificado no cubre ninguno de sus nombres; SinTls si no se observaron
    /// directivas TLS; Ilegible si no se sabe qué archivo sirve; Gestionado si lleva la marca de un
    /// despliegue anterior o atiende el hostname del destino; si no, Adoptable.
    /// </summary>
    public static EstadoDelSitio Clasificar(SitioObservado sitio, IReadOnlyList<string> certificateNames, string? hostnameDelDestino)
    {
        if (!sitio.Nombres.Any(n => CertificateEndpointSelection.Covers(certificateNames, n))) return EstadoDelSitio.NoCubierto;
        if (sitio.Tls is null) return EstadoDelSitio.SinTls;
        if (string.IsNullOrWhiteSpace(sitio.Tls.CertificateFile)) return EstadoDelSitio.Ilegible;
        if (!string.IsNullOrWhiteSpace(sitio.Tls.NombreDelCertificado)) return EstadoDelSitio.Gestionado;
        var destino = hostnameDelDestino?.Trim().TrimEnd('.');
        return !string.IsNullOrEmpty(destino) && sitio.Nombres.Any(n => string.Equals(n.Trim().TrimEnd('.'), destino, StringComparison.OrdinalIgnoreCase))
            ? EstadoDelSitio.Gestionado
            : EstadoDelSitio.Adoptable;
    }
}
