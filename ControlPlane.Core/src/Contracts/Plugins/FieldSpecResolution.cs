namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Provider-agnostic connection-field resolution over a
/// <see cref="TargetTypeManifest"/> and the caller's plain value map.
/// </summary>
public static class FieldSpecResolution
{
    /// <summary>
    /// Resolve the option a current value matches, by case-insensitive
    /// <see cref="FieldOption.Value"/> or alias; null when the field has no
    /// options or nothing matches.
    /// </summary>
    public static FieldOption? ResolveOption(this FieldSpec field, string? value)
    {
        if (field.Options is null)
        {
            return null;
        }

        // Null is matched as an empty string, so only an option or alias declared as empty can
        // match it.
        var candidate = value ?? string.Empty;
        return field.Options.FirstOrDefault(option =>
            string.Equals(option.Value, candidate, StringComparison.OrdinalIgnoreCase)
            || option.Aliases.Any(alias => string.Equals(alias, candidate, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Whether <paramref name="field"/> should be shown: true for fields without
    /// a <see cref="FieldSpec.VisibleWhen"/> rule, when the watched field is not
    /// declared, or when its current value resolves to no option; otherwise true
    /// only when it resolves to the rule's <see cref="FieldVisibility.EqualsOption"/>.
    /// </summary>
    public static bool IsVisible(this FieldSpec field, TargetTypeManifest type, IReadOnlyDictionary<string, string?> cfg)
    {
        if (field.VisibleWhen is null)
        {
            return true;
        }

        // Config fields are searched before credential fields, and the first key match wins if a
        // key appears in both lists.
        var watched = type.ConfigFields.Concat(type.CredentialFields).FirstOrDefault(f => f.Key == field.VisibleWhen.WhenKey);
        if (watched is null)
        {
            return true;
        }

        cfg.TryGetValue(watched.Key, out var current);
        var option = ResolveOption(watched, current);
        // An unmatched or blank watched value keeps the field shown, so a stored value no alias
        // resolves never hides inputs. The canonical Value is compared with ordinal,
        // case-sensitive equality.
        return option is null || option.Value == field.VisibleWhen.EqualsOption;
    }
}
