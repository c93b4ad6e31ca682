/*
 * Lists tenancy access levels; Full is the zero, default value.
 */
namespace ControlPlane.Core.Tenancy;

public enum AccessLevel { Full, Grace, ReadOnly }
