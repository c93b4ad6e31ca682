/*
 * Holds lowercase, hyphenated labels for the operations a secret lease is taken for. The first
 * group follows a certificate change from preflight and backup through commit, install, reload and
 * verify to rollback, plus connection and endpoint-authority checks. The group after the blank
 * line covers discovery, endpoint enumeration and report operations.
 */
namespace ControlPlane.Core.Contracts;

public static class SecretLeaseOperation
{
    public const string Preflight = "preflight";
    public const string PreflightConfigTest = "preflight-config-test";
    public const string Backup = "backup";
    public const string CheckpointVerify = "checkpoint-verify";
    public const string Commit = "commit";
    public const string Install = "install";
    public const string Reload = "reload";
    public const string Verify = "verify";
    public const string Rollback = "rollback";
    public const string RollbackVerify = "rollback-verify";
    public const string TestConnection = "test-connection";
    public const string EndpointAuthority = "endpoint-authority";

    public const string Discover = "discover";
    public const string EnumerateEndpoints = "enumerate-endpoints";
    public const string CoveredNameReport = "covered-name-report";
    public const string ChainCompletionReport = "chain-completion-report";
}
