/*
 * Holds three kebab-case token strings for target lock outcomes, with Spanish values unlike
 * TargetFailureTokens.
 */
namespace ControlPlane.Core.Contracts;

public static class TargetLockTokens
{
    public const string EnCuarentena = "destino-en-cuarentena";

    public const string TomadoPorOtroTrabajo = "destino-tomado-por-otro-trabajo";

    public const string NoDisponible = "destino-no-disponible";
}
