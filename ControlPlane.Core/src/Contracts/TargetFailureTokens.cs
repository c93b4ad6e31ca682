/*
 * Defines stable kebab-case failure codes for target work: unreadable server configuration, TLS
 * module and provisioned vhost changes, port binding, certificate naming and file paths, command
 * execution, remote staging and file transfer, and satellite version. The field names do not
 * always read like their values, so match on the string. Const values are compiled into every
 * assembly that uses them, so changing a value means rebuilding those callers, while renaming a
 * field leaves the token unchanged.
 */
namespace ControlPlane.Core.Contracts;

public static class TargetFailureTokens
{
    public const string ConfiguracionIlegible = "server-config-unreadable";

    public const string LayoutDeSitiosAusente = "server-site-layout-missing";

    public const string ModuloSslNoHabilitado = "tls-module-not-enabled";

    /// <summary>
    /// The three vhost codes are kept apart for enabling, disabling and removing a provisioned
    /// vhost, so each setup or teardown step reports its own failure.
    /// </summary>
    public const string VhostNoActivado = "provisioned-vhost-not-enabled";

    public const string VhostNoDesactivado = "provisioned-vhost-not-disabled";

    public const string VhostNoBorrado = "provisioned-vhost-not-removed";

    public const string ModuloSslNoRevertido = "tls-module-not-reverted";

    public const string PuertoYaTieneBind = "port-already-bound";

    public const string AprovisionamientoNoSoportado = "endpoint-provisioning-unsupported";

    public const string CertificadoSinNombre = "certificate-has-no-name";

    public const string NombreNoUsableComoArchivo = "certificate-name-not-a-filename";

    public const string RutaDeLlaveFaltante = "key-path-missing";

    public const string RutaDeCertificadoFaltante = "cert-path-missing";

    public const string NombreCanonicoVacio = "canonical-name-empty";

    public const string DirectorioCanonicoNoCreado = "canonical-directory-not-created";

    public const string ComandoNoArranco = "command-could-not-start";

    public const string ComandoFallo = "command-failed";

    public const string SshSinCredencial = "ssh-without-credential";

    /// <summary>
    /// Two separate staging codes: one for the staging step failing, one for staging that produced
    /// a path that is not absolute.
    /// </summary>
    public const string PreparacionRemotaFallo = "remote-staging-failed";

    public const string PreparacionRemotaNoAbsoluta = "remote-staging-not-absolute";

    public const string EscrituraRemotaFallo = "remote-write-failed";

    public const string LecturaRemotaFallo = "remote-read-failed";

    public const string RutaCompartidaConOtroSitio = "path-shared-with-uncovered-site";

    public const string SatelliteDemasiadoViejo = "satellite-too-old-for-target";
}
