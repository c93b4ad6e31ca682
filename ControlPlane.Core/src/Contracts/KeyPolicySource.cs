/*
 * Lists the three sources a key policy value can come from.
 */
namespace ControlPlane.Core.Contracts;

public enum KeyPolicySource
{
    Servidor,
    Satellite,
    Global
}
