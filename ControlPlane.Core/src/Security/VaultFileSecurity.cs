/*
 * Locks a vault file down to the current Windows account and reports the outcome as a
 * VaultRestriction value rather than throwing for access, I/O or invalid-operation errors.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ControlPlane.Core.Security;

public static class VaultFileSecurity
{
    /// <summary>Deja el archivo accesible sólo para la cuenta actual, sin permisos heredados.</summary>
    [SupportedOSPlatform("windows")]
    public static VaultRestriction Restrict(FileInfo file)
    {
        try
        {
            var me = WindowsIdentity.GetCurrent().User!;
            var actual = file.GetAccessControl();
            var reglas = actual.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
            // Skips the rewrite when inheritance is already off and every explicit or inherited
            // rule names this account; with no rules at all, All is true and this counts as
            // restricted.
            if (actual.AreAccessRulesProtected && reglas.All(r => r.IdentityReference.Equals(me)))
                return VaultRestriction.AlreadyRestricted;

            var nueva = new FileSecurity();
            nueva.SetAccessRuleProtection(true, false);
            nueva.AddAccessRule(new FileSystemAccessRule(me, FileSystemRights.FullControl, AccessControlType.Allow));
            file.SetAccessControl(nueva);
            return VaultRestriction.Restricted;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return VaultRestriction.CouldNotRestrict;
        }
    }
}
