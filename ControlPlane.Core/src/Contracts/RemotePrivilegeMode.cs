/*
 * Lists the two modes for running remote commands: plain, or through sudo.
 */
namespace ControlPlane.Core.Contracts;

public enum RemotePrivilegeMode
{
    None,
    Sudo
}
