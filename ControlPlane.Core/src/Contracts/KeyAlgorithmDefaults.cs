/*
 * Holds one string constant naming the global default key algorithm, RSA-2048.
 */
namespace ControlPlane.Core.Contracts;

public static class KeyAlgorithmDefaults
{
    public const string Global = "RSA-2048";
}
