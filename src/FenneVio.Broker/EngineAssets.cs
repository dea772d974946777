/*
 * Confirms that the service runs from a fixed folder under Program Files that only the SIDs in
 * TrustedSids can own or modify, and that both engine executables match SHA-256 hashes from an
 * embedded manifest. RequireProtectedInstallation checks the path, then ACLs and reparse points on
 * the folder, its parents and everything beneath it, and ends by calling Verify for both cores.
 * Every check fails with the same ENGINE_ASSET_UNTRUSTED code, so callers learn that verification
 * failed but not which check failed.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using FenneVio.Core;

namespace FenneVio.Broker;
public static class EngineAssets
{
    /// <summary>
    /// CheckAcl accepts an owner or a write-capable Allow rule only if its SID string appears here.
    /// </summary>
    static readonly string[] TrustedSids=[
        "S-1-5-18",
        "S-1-5-32-544",
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"];
    /// <summary>
    /// Returns the executable path only after the core name, the OS architecture, the manifest
    /// entry and the file hash all check out.
    /// </summary>
    public static string Verify(string directory,string core)
    {
        if(core is not("singbox"or"xray"))
        {
            throw Fault();
        }
        var runtime=RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64=>"win-x64",
            Architecture.Arm64=>"win-arm64",
            _=>throw Fault()
        };
        using var manifestStream=Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("FenneVio.EngineManifest")
            ??throw Fault();
        using var document=JsonDocument.Parse(manifestStream);
        if(document.RootElement.GetProperty("schemaVersion").GetInt32()!=1)
        {
            throw Fault();
        }
        // Single throws InvalidOperationException, not ClientFault, when no entry or more than one
        // entry matches the core and runtime.
        var asset=document.RootElement.GetProperty("assets").EnumerateArray().Single(item=>
            item.GetProperty("core").GetString()==core&&
            item.GetProperty("runtime").GetString()==runtime);
        var path=Path.Combine(directory,"engine","seltenia-"+core+".exe");
        // Rejects a reparse point so the hash is read from the file at this path, not from a link
        // target.
        if(!File.Exists(path)||File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw Fault();
        }
        using var file=File.OpenRead(path);
        // The expected hash is hex-decoded from the manifest. FixedTimeEquals returns false when
        // the lengths differ.
        if(!CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(file),Convert.FromHexString(asset.GetProperty("sha256").GetString()!)))
        {
            throw Fault();
        }
        return path;
    }

    public static void RequireProtectedInstallation(string directory)
    {
        var expected=Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "FENNEVIO","Tunnel");
        // The base directory ends with a separator. For example, "C:\Program
        // Files\FENNEVIO\Tunnel\" becomes "...\Tunnel" before the case-insensitive compare.
        var full=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        if(!full.Equals(expected,StringComparison.OrdinalIgnoreCase))
        {
            throw new ClientFault("INSTALLATION_REQUIRED",
                "Сетевую службу требуется установить в защищённую папку Program Files.");
        }
        // The parent folders are checked too, because anyone who can modify them could replace or
        // rename the install folder.
        foreach(var path in new[]
        {
            full,
            Path.GetDirectoryName(full)!,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        })
        {
            CheckDirectory(path);
        }
        // Every nested file and directory is checked. A reparse point anywhere in the tree fails
        // the check before its ACL is read.
        foreach(var entry in Directory.EnumerateFileSystemEntries(
            full,"*",SearchOption.AllDirectories))
        {
            if(File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
            {
                throw Fault();
            }
            if(Directory.Exists(entry))
            {
                CheckDirectory(entry);
            }
            else
            {
                CheckAcl(new FileInfo(entry).GetAccessControl(
                    AccessControlSections.Access|AccessControlSections.Owner));
            }
        }
        // Hashes are checked last, after the ACLs show the files cannot be swapped by an untrusted
        // account.
        Verify(full,"singbox");
        Verify(full,"xray");
    }

    static void CheckDirectory(string path)
    {
        if(File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw Fault();
        }
        CheckAcl(new DirectoryInfo(path).GetAccessControl(
            AccessControlSections.Access|AccessControlSections.Owner));
    }

    static void CheckAcl(FileSystemSecurity security)
    {
        // A missing owner becomes an empty string, which never matches, so it fails.
        if(!TrustedSids.Contains(security.GetOwner(typeof(SecurityIdentifier))?.Value??""))
        {
            throw Fault();
        }
        // CreateFiles shares its bit with WriteData, and AppendData shares its bit with
        // CreateDirectories, so this mask covers writing file contents and creating subfolders.
        const FileSystemRights mutators=FileSystemRights.CreateFiles|
            FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|
            FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|
            FileSystemRights.Delete|FileSystemRights.ChangePermissions|
            FileSystemRights.TakeOwnership;
        foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
        {
            // Deny rules and inherit-only rules are skipped. For example, an Allow rule for an
            // untrusted SID with ReadAndExecute has no masked bits and passes, but Modify includes
            // WriteData and fails.
            if(rule.AccessControlType==AccessControlType.Allow&&
                !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)&&
                (rule.FileSystemRights&mutators)!=0&&
                !TrustedSids.Contains(rule.IdentityReference.Value))
            {
                throw Fault();
            }
        }
    }

    static ClientFault Fault()=>new("ENGINE_ASSET_UNTRUSTED",
        "Не пройдена проверка защищённой установки и файлов ядер.");
}
