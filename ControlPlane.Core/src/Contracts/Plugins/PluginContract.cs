/*
 * Defines the enums that describe a plugin: how it connects to a target, the kinds of
 * configuration fields it declares, whether it is offered, which operations it supports, where it
 * is hosted and how far it has been verified. Each enum uses default numbering, so a member's
 * integer value is its position, and reordering members changes those values.
 */
namespace ControlPlane.Core.Contracts.Plugins
{
    public enum ConnectionMethod
    {
        Local,
        Ssh,
        WsMan,
        HttpsApi
    }

    public enum FieldKind
    {
        Text,
        Path,
        Host,
        Port,
        Secret,
        MultiLine,
        Thumbprint
    }

    public enum PluginAvailability
    {
        Available,
        InDevelopment,
        Disabled
    }

    public enum PluginCapability
    {
        TestConnection,
        Discover,
        InventoryCertificates,
        GenerateCsr,
        PlanInstallation,
        InstallCertificate,
        ValidateInstallation,
        Rollback,
        VerifyRollbackState,
        DiscardCheckpoint,
        ValidateConfiguration,
        CollectDiagnostics,
        DeclareEndpointAuthority
    }

    public enum PluginHosting
    {
        Satellite,
        Cloud,
        Hybrid
    }

    public enum PluginMaturity
    {
        LabVerified,
        DesignComplete
    }
}
