using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands;

/// <summary>Desplegar un certificado en un destino; Endpoints, si vienen, son los endpoints donde se instala.</summary>
public sealed record DeployCertificateCommand(
    TargetBinding Binding, CertificateMaterial Material, ExpectedCertificate Expected, IReadOnlyList<DeployEndpoint>? Endpoints = null);

public sealed record DeployEndpoint(string? SiteName, string? Hostname, int Port);

public sealed record IssueFromInternalCaCommand(string CsrBase64, string VaultKey, string CaConfig, string Template);

/// <summary>Lo que volvió de la CA interna; viaja serializado en PayloadJson.</summary>
public sealed record AdCsAgentIssuance(
    string? CertificateBase64, string? ChainBase64, int? RequestNumber, string? FailureCode, string? Message);

public sealed record PublishHttpChallengeCommand(
    string TargetType, string WebrootPath, string Token, string KeyAuthorization, bool Remove);

public sealed record ReprofileActivationPlan(string Script, DateTime? NotBeforeUtc);

public sealed record AgentStepResult(string Step, bool Success, string? Detail = null);

public sealed record ObservedTargetEndpoint(
    string Hostname, int Port, string ObservedRemoteAddress, string? Sha256Thumbprint, DateTimeOffset ObservedAt);

/// <summary>El resultado de un comando del agente, con la línea de cada paso.</summary>
public sealed record AgentCommandResult(bool Success, string? Message, IReadOnlyList<AgentStepResult> Steps)
{
    public string? BackupReference { get; init; }
    public bool? CheckpointVerified { get; init; }
    public bool? RollbackVerified { get; init; }
    public bool RequiresManualIntervention { get; init; }
    public string? ManualInterventionReason { get; init; }
    public ObservedTargetEndpoint? ObservedEndpoint { get; init; }
    public IReadOnlyList<string>? CoveredNamesWithoutTls { get; init; }
    public string? PayloadJson { get; init; }

    public static AgentCommandResult Ok(params AgentStepResult[] steps) => new(true, null, steps);

    public static AgentCommandResult Fail(string message, params AgentStepResult[] steps) => new(false, message, steps);
}

public static class DeployStepTokens
{
    /// <summary>El token tal cual sin reintentos; con ellos, <c>token;retries=N</c>.</summary>
    public static string ConReintentos(string token, int retries) => retries == 0 ? token : $"{token};retries={retries}";
}

public static class AgentStepDetailShape
{
    /// <summary>
    /// Si el texto ya es un token (empieza en minúscula, sin espacios, sólo letras, dígitos y
    /// <c>-=_.:</c>) y puede ir tal cual en la línea del paso.
    /// </summary>
    public static bool EsToken(string? text)
        => !string.IsNullOrEmpty(text) && text.Length <= 200 && char.IsAsciiLetterLower(text[0])
           && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '=' or '_' or '.' or ':');
}
