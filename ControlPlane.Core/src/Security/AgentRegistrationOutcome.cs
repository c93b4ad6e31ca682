/*
 * Lists agent registration results; the default, zero value is Rejected, so an unset outcome reads
 * as rejection.
 */
namespace ControlPlane.Core.Security;

public enum AgentRegistrationOutcome
{
    Rejected,
    Registered,
    VaultAnchorRetreated,
    RegisteredAndRelayRetired
}
