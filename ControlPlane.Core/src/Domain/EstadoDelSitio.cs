/*
 * Lists five site states; the default, zero value is NoCubierto.
 */
namespace ControlPlane.Core.Domain;

public enum EstadoDelSitio
{
    NoCubierto,
    Gestionado,
    Adoptable,
    SinTls,
    Ilegible
}
