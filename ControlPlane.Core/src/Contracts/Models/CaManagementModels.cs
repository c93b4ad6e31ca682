using ControlPlane.Core.Domain;

namespace ControlPlane.Core.Contracts.Models;

/// <summary>Status of an ACME order.</summary>
public enum CaOrderStatus
{
    /// <summary>
    /// Mirrors the ACME order lifecycle; Invalid is terminal.
    /// </summary>
    Pending,
    Ready,
    Valid,
    Invalid
}
