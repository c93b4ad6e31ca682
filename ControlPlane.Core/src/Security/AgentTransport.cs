/*
 * Holds string constants for agent transport: two protocol names, DirectMtls and OrbitRelay, plus
 * error codes for a disabled tunnel and a retreated vault anchor.
 */
namespace ControlPlane.Core.Security;

public static class AgentTransportProtocol
{
    public const string DirectMtls = "DirectMtls";
    public const string OrbitRelay = "OrbitRelay";
}

public static class AgentTunnelState
{
    public const string DisabledError = "AGENT_TUNNEL_DISABLED";
}

public static class AgentVaultAnchorState
{
    public const string RetreatedError = "AGENT_VAULT_ANCHOR_RETREATED";
}
