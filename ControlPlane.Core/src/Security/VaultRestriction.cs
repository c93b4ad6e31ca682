/*
 * Lists three results of restricting a vault, including already restricted and failure.
 */
namespace ControlPlane.Core.Security;

public enum VaultRestriction
{
    AlreadyRestricted,
    Restricted,
    CouldNotRestrict
}
