using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DrabeRel.Core.Content;

/// <summary>
/// Creates and verifies the admin-only content folder: owner Administrators, protected
/// DACL (no inheritance), SYSTEM and Administrators full control, BUILTIN\Users
/// read+execute. <see cref="FindProblem"/> is the gate to pass before loading
/// anything from such a folder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecureFolder
{
    static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    static readonly SecurityIdentifier UsersSid = new(WellKnownSidType.BuiltinUsersSid, null);
    /// <summary>
    /// Counted as trusted along with SYSTEM and Administrators in the owner and ACE checks.
    /// </summary>
    static readonly SecurityIdentifier TrustedInstallerSid =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    static readonly SecurityIdentifier[] Trusted = { SystemSid, AdminsSid, TrustedInstallerSid };

    /// <summary>Everything that lets a caller create, alter or take over an entry in the folder.</summary>
    const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>Generic-rights masks some ACEs carry instead of the specific bits above.</summary>
    const int GenericAll = unchecked((int)0x10000000);
    /// <summary>
    /// Generic bits are tested separately because they do not overlap the specific FileSystemRights
    /// bits in WriteRights.
    /// </summary>
    const int GenericWrite = unchecked((int)0x40000000);

    /// <summary>
    /// Creates the folder when it does not exist, then verifies it with
    /// <see cref="FindProblem"/> (non-recursive) and throws
    /// <see cref="UnauthorizedAccessException"/> if that finds anything.
    /// </summary>
    public static void EnsureAdminOnly(string path)
    {
        if (!Directory.Exists(path))
        {
            var security = new DirectorySecurity();
            // Protected and with no inheritance, so only the three rules below apply to the folder
            // and what it inherits to.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var rule = (SecurityIdentifier sid, FileSystemRights rights) => new FileSystemAccessRule(
                sid, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
            security.AddAccessRule(rule(SystemSid, FileSystemRights.FullControl));
            security.AddAccessRule(rule(AdminsSid, FileSystemRights.FullControl));
            security.AddAccessRule(rule(UsersSid, FileSystemRights.ReadAndExecute));
            security.SetOwner(AdminsSid);

            // The ACL is set at creation, so the folder never exists with inherited permissions.
            new DirectoryInfo(path).Create(security);
        }

        // Also runs when the folder already existed, so an earlier folder with loose permissions
        // fails here instead of being used.
        var problem = FindProblem(path, recursive: false);
        if (problem is not null)
        {
            throw new UnauthorizedAccessException($"Insecure folder ({problem}): {path}");
        }
    }

    /// <summary>
    /// Null when <paramref name="path"/> is safe to load content from. Otherwise a
    /// short human-readable reason (missing / reparse point / untrusted owner /
    /// writable ACE), naming the offending path for recursive scans.
    /// </summary>
    public static string? FindProblem(string path, bool recursive)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            return "missing";
        }

        var rootProblem = Check(directory);
        if (rootProblem is not null)
        {
            return rootProblem;
        }

        if (!recursive)
        {
            return null;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None, // reparse points detected manually
            IgnoreInaccessible = false,
        };

        foreach (var entry in directory.EnumerateFileSystemInfos("*", options))
        {
            var problem = Check(entry);
            if (problem is not null)
            {
                return $"{problem} at {entry.FullName}";
            }
        }

        return null;
    }

    static string? Check(FileSystemInfo entry)
    {
        // Checked before the ACL, so a link is refused whatever its permissions.
        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return "reparse point";
        }

        FileSystemSecurity acl = entry is DirectoryInfo dir ? dir.GetAccessControl() : ((FileInfo)entry).GetAccessControl();

        // An owner can rewrite the DACL, so any owner outside Trusted fails even with a tight ACL.
        if (acl.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && !Trusted.Contains(owner))
        {
            return $"owner {owner.Value}";
        }

        foreach (FileSystemAccessRule rule in acl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
        {
            // Deny rules are skipped, so a deny cannot offset a write grant found in another rule.
            if (rule.AccessControlType != AccessControlType.Allow || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
            {
                continue; // deny rules and inherit-only markers never grant rights here
            }

            if (rule.IdentityReference is SecurityIdentifier sid && Trusted.Contains(sid))
            {
                continue;
            }

            var rights = (int)rule.FileSystemRights;
            // Any single write, delete, permission or ownership bit for an untrusted identity
            // fails the whole folder; read and execute grants pass.
            var writable = (rule.FileSystemRights & WriteRights) != 0 || (rights & (GenericWrite | GenericAll)) != 0;
            if (writable)
            {
                return $"writable by {rule.IdentityReference.Value}";
            }
        }

        return null;
    }
}
