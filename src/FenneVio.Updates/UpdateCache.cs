/*
 * Provisions per-download package folders under a machine-wide data folder and checks that only
 * LocalSystem and Administrators can own or modify them. Create needs an administrator token,
 * secures the root on first use and returns a new GUID-named subfolder. ValidatePackage later
 * rechecks that a path is such a subfolder and that the folder and the root still pass Validate.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenneVio.Updates;

internal static class UpdateCache
{
    /// <summary>
    /// Only these two identities may own the folders or hold write-type rights on them, and both
    /// Create and Validate use this list.
    /// </summary>
    private static readonly SecurityIdentifier[] Trusted =
    [
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
    ];

    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FENNEVIO Updates");

    internal static string Create()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UpdateFault("UPDATE_ADMIN_REQUIRED");
        }
        var root = Root;
        // The check runs before CreateDirectory, which also succeeds for an existing folder, so
        // the ACL below is applied only on first creation; an existing root keeps its ACL and must
        // pass Validate instead.
        var rootExisted = Directory.Exists(root);
        var rootInfo = Directory.CreateDirectory(root);
        if (rootInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        if (!rootExisted)
        {
            var security = new DirectorySecurity();
            // Blocks inheritance and drops inherited rules, so only the explicit rules added below
            // apply, and they inherit to every subfolder and file.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var sid in Trusted)
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            rootInfo.SetAccessControl(security);
        }
        Validate(rootInfo);
        // The "N" format gives 32 hex digits without hyphens, the exact form that ValidatePackage
        // accepts.
        var dir = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N")));
        var packageSecurity = dir.GetAccessControl();
        packageSecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        dir.SetAccessControl(packageSecurity);
        Validate(dir);
        return dir.FullName;
    }

    internal static void ValidatePackage(string path)
    {
        path = Path.GetFullPath(path);
        // The parent must match Root as an exact string, so a difference in case or separators
        // also fails.
        if (Path.GetDirectoryName(path) != Root || !Guid.TryParseExact(Path.GetFileName(path), "N", out _))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        Validate(new DirectoryInfo(Root));
        Validate(new DirectoryInfo(path));
    }

    private static void Validate(DirectoryInfo folder)
    {
        if (folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        var security = folder.GetAccessControl();
        if (!Trusted.Any(s => s.Equals(security.GetOwner(typeof(SecurityIdentifier)))))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        // Inherited and explicit rules are both checked, and deny rules are ignored. CreateFiles
        // shares its bit with WriteData, so a Modify grant to Users fails here while a
        // ReadAndExecute grant passes.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.AppendData
                    | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
                    | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions
                    | FileSystemRights.TakeOwnership)) != 0
                && !Trusted.Any(s => s.Equals(rule.IdentityReference)))
            {
                throw new UpdateFault("UPDATE_STORAGE_INVALID");
            }
        }
    }
}
