namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>Una opción de un campo: su valor canónico y los alias que aún la resuelven.</summary>
public sealed record FieldOption(string Value, IReadOnlyList<string> Aliases);

/// <summary>El campo se muestra sólo cuando el campo <paramref name="WhenKey"/> resuelve a <paramref name="EqualsOption"/>.</summary>
public sealed record FieldVisibility(string WhenKey, string EqualsOption);
