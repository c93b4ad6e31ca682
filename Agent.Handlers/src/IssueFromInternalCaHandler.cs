/*
 * Requests a certificate from an internal AD CS authority. It decodes the base64 CSR, loads the
 * connection from the secret store and builds a WS-Man endpoint and a PowerShell script. It then
 * runs the script in a remote session and reads the combined output into an AdCsAgentIssuance.
 * Every outcome except cancellation comes back as a step result, with the issuance serialized as
 * the payload. Failures carry codes such as ADCS_UNPARSABLE or ADCS_UNREACHABLE.
 */
using System.Text.Json;
using Agent.CertificateAuthorities;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>
/// Emite un certificado contra la CA interna (AD CS) por una sesión WS-Man con la conexión guardada en el vault.
/// </summary>
public sealed class IssueFromInternalCaHandler
{
    private readonly ISecretStore _vault;
    private readonly IWsManExecutorFactory _wsman;

    public IssueFromInternalCaHandler(ISecretStore vault, IWsManExecutorFactory wsman)
    {
        _vault = vault;
        _wsman = wsman;
    }

    /// <summary>
    /// Each stage returns as soon as it fails, so later stages only run with a decoded CSR and a
    /// non-null connection.
    /// </summary>
    public async Task<AgentCommandResult> HandleAsync(IssueFromInternalCaCommand cmd, CancellationToken ct)
    {
        byte[] csr;
        try
        {
            csr = Convert.FromBase64String(cmd.CsrBase64);
        }
        catch (FormatException)
        {
            return Resultado(Fallo("ADCS_UNPARSABLE", "El CSR no llegó en base64 válido."));
        }

        AdCsConnection? conexion;
        try
        {
            // A missing vault key raises KeyNotFoundException and unreadable JSON raises
            // JsonException. Both map to ADCS_UNREACHABLE with separate messages.
            conexion = AdCsConnection.FromVaultJson(await _vault.ResolveAsync(cmd.VaultKey, ct));
        }
        catch (KeyNotFoundException)
        {
            return Resultado(Fallo("ADCS_UNREACHABLE",
                "Este Satellite no tiene la conexión '" + cmd.VaultKey +
                "': la cuenta de la CA interna nunca se guardó contra él, o se guardó contra otro."));
        }
        catch (JsonException)
        {
            return Resultado(Fallo("ADCS_UNREACHABLE",
                "La conexión de la CA interna guardada en este Satellite no se pudo leer."));
        }

        // A connection that parses to null is reported as empty, not as unreadable.
        if (conexion is null)
            return Resultado(Fallo("ADCS_UNREACHABLE",
                "La conexión de la CA interna guardada en este Satellite está vacía."));

        WsManEndpoint endpoint;
        string script;
        try
        {
            endpoint = conexion.ToWsManEndpoint();
            script = AdCsPowerShell.Emitir(csr, cmd.CaConfig, cmd.Template, @"C:\Windows\Temp");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return Resultado(Fallo("ADCS_UNREACHABLE", ex.Message));
        }

        try
        {
            // await using disposes the session after the run, including when RunAsync throws.
            await using var sesion = await _wsman.ConnectAsync(endpoint, ct);
            var salida = await sesion.RunAsync(script, ct);
            // Standard output and standard error are joined with a newline so that Leer sees both
            // streams.
            return Resultado(Interpretar(AdCsPowerShell.Leer(salida.StandardOutput + "\n" + salida.StandardError)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so the caller observes it instead of receiving a failure
            // result.
            throw;
        }
        catch (WsManCertificateMismatchException ex)
        {
            return Resultado(Fallo("ADCS_UNREACHABLE", ex.Message));
        }
        catch (Exception ex)
        {
            // Only the exception type name is reported here, not its message.
            return Resultado(Fallo("ADCS_UNREACHABLE",
                "No se pudo emitir contra la CA interna: " + ex.GetType().Name + "."));
        }
    }

    private static AdCsAgentIssuance Fallo(string codigo, string mensaje)
        => new(null, null, null, codigo, mensaje);

    /// <summary>
    /// The checks run in order: pending, then denied, then missing certificate. When a request
    /// number exists, it is appended to the message, so request 42 ends with "Número de petición:
    /// 42.".
    /// </summary>
    private static AdCsAgentIssuance Interpretar(AdCsSalida salida)
    {
        var numero = salida.NumeroDePeticion;
        var sufijo = numero is null ? "" : " Número de petición: " + numero + ".";

        if (salida.QuedoPendiente)
            return new AdCsAgentIssuance(null, null, numero, "ADCS_PENDING_APPROVAL",
                "La CA interna dejó la petición esperando aprobación de un operador. NO hay que reintentar: " +
                "si alguien la aprueba, el certificado se emite igual, y un reintento emitiría un segundo." + sufijo);

        if (salida.FueDenegada)
            return new AdCsAgentIssuance(null, null, numero, "ADCS_DENIED",
                "La CA interna denegó la petición. Suele ser la plantilla (que no esté publicada en esta CA) " +
                "o los permisos de enrolamiento de la cuenta." + sufijo);

        var der = salida.CertificadoDer;
        // An empty DER counts as missing. The message depends on whether the authority assigned a
        // request number.
        if (der is null || der.Length <= 0)
            return new AdCsAgentIssuance(null, null, numero, "ADCS_UNPARSABLE",
                numero is null
                    ? "La CA interna no devolvió un certificado y no dijo por qué."
                    : "La CA interna asignó el número de petición " + numero +
                      " —o sea que EMITIÓ— pero el certificado no volvió. Buscalo por ese número en la consola " +
                      "de la CA antes de reintentar: un reintento a ciegas emite un segundo certificado.");

        // A chain that is null or empty is returned as null.
        var cadena = salida.CadenaDer;
        return new AdCsAgentIssuance(
            Convert.ToBase64String(der),
            cadena is { Length: > 0 } ? Convert.ToBase64String(cadena) : null,
            numero,
            null,
            null);
    }

    /// <summary>
    /// Always built with AgentCommandResult.Ok. The step's success flag is true only when
    /// FailureCode is null.
    /// </summary>
    private static AgentCommandResult Resultado(AdCsAgentIssuance emision)
        => AgentCommandResult.Ok([new AgentStepResult("IssueFromInternalCa", emision.FailureCode is null, emision.Message)])
            with { PayloadJson = JsonSerializer.Serialize(emision) };
}
