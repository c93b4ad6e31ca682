namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// A single connection field a plugin needs from the operator (host, port,
/// service account, API token, …). The operator UI renders forms, validation
/// hints and help text straight from this spec.
/// </summary>
/// <param name="Key">
/// Stable form-field identifier, unique within a manifest; submitted values
/// are keyed by it.
/// </param>
/// <param name="Label">Human label rendered next to the control.</param>
/// <param name="Kind">Which control the operator UI renders for this field.</param>
/// <param name="Required">Whether a non-blank value is mandatory.</param>
/// <param name="StorageKeys">
/// Key(s) under which the value is read from and written back to an operator's
/// saved (non-credential) configuration.
/// </param>
/// <param name="VaultKeys">
/// Key(s) under which the value is read from and written back to the
/// credential vault.
/// </param>
/// <param name="AsLines">
/// True when the value is a line-separated list (e.g. trusted CA thumbprints)
/// rather than a single scalar.
/// </param>
/// <param name="Help">Operator-facing guidance rendered beneath the control.</param>
/// <param name="Options">
/// Choices for option-based fields, each a canonical
/// <see cref="FieldOption.Value"/> plus <see cref="FieldOption.Aliases"/> so
/// stored values written by older releases still resolve.
/// </param>
/// <param name="Group">Optional UI group heading for the field.</param>
/// <param name="VisibleWhen">
/// Optional visibility gate keyed off another field's current value.
/// </param>
/// <param name="HelpDetail">Optional long-form guidance.</param>
/// <param name="RequiredOneOf">
/// Optional cross-field requirement group name.
/// </param>
public sealed record FieldSpec(
    string Key,
    string Label,
    FieldKind Kind,
    bool Required,
    IReadOnlyList<string> StorageKeys,
    IReadOnlyList<string> VaultKeys,
    bool AsLines,
    string Help,
    IReadOnlyList<FieldOption>? Options = null,
    string? Group = null,
    FieldVisibility? VisibleWhen = null,
    string? HelpDetail = null,
    string? RequiredOneOf = null);

/// <summary>
/// Static provider metadata describing a target type: its connection methods,
/// connection fields (<see cref="ConfigFields"/> /
/// <see cref="CredentialFields"/>), ports, capabilities, accepted certificate
/// formats and operating policies. The operator UI renders the connection form
/// from this record.
/// </summary>
/// <param name="Code">Typed target kind this manifest describes.</param>
/// <param name="DisplayName">Human label for the target type.</param>
/// <param name="Category">Catalog or provider category bucket.</param>
/// <param name="ConnectionMethods">Declared connection methods.</param>
/// <param name="ConfigFields">
/// Connection fields for the operator's saved, non-credential configuration.
/// Secrets belong in <see cref="CredentialFields"/>.
/// </param>
/// <param name="CredentialFields">Connection fields for secret storage.</param>
/// <param name="Ports">Transport ports the target speaks.</param>
/// <param name="Capabilities">Actions this target supports.</param>
/// <param name="CertificateFormats">
/// Certificate formats the target accepts for credential import.
/// </param>
/// <param name="VaultKeyPrefix">Prefix for the target's credential vault keys.</param>
/// <param name="StateKeyPrefix">Prefix for the target's state keys.</param>
/// <param name="SupportedPlatforms">Platforms the target type supports.</param>
/// <param name="RequiredPrivileges">Privileges the integration requires.</param>
/// <param name="ValidationStrategy">How a connection or change is validated.</param>
/// <param name="RollbackStrategy">How a change is rolled back.</param>
/// <param name="Maturity">Optional maturity level of the integration.</param>
/// <param name="DefaultEndpointPort">Default endpoint port; 443 unless given.</param>
public sealed record TargetTypeManifest(
    string Code,
    string DisplayName,
    string Category,
    IReadOnlyList<ConnectionMethod> ConnectionMethods,
    IReadOnlyList<FieldSpec> ConfigFields,
    IReadOnlyList<FieldSpec> CredentialFields,
    IReadOnlyList<int> Ports,
    IReadOnlyList<PluginCapability> Capabilities,
    IReadOnlyList<string> CertificateFormats,
    string VaultKeyPrefix,
    string StateKeyPrefix,
    IReadOnlyList<string> SupportedPlatforms,
    string RequiredPrivileges,
    string ValidationStrategy,
    string RollbackStrategy,
    PluginMaturity? Maturity = null,
    int DefaultEndpointPort = 443);
