/*
 * Creates folders under the machine-wide application data directory and locks them down, so that
 * only LocalSystem and Administrators have full control, with read access for Users added only on
 * the parent folder. Before a folder's rules are applied, an existing folder that is a reparse
 * point or has an owner other than those two is deleted and created again. EnsurePrivateFolder
 * then removes files and subfolders of the same kinds.
 */
namespace RemoteDesk.Shared;

using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

public static class MachineSecurity
{
    public static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    public static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    public static readonly SecurityIdentifier Users = new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// Optional sink for deletion messages. When it is null, nothing is logged.
    /// </summary>
    public static Action<string>? Log { get; set; }

    public static string RootFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MisaFen");

    public static string MachineFolder => Path.Combine(RootFolder, "machine");

    public static bool IsSystem
    {
        get
        {
            // The identity is disposed after its IsSystem flag has been read.
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    public static bool IsTrusted(IdentityReference? owner)
    {
        // Owners given only as an account name rather than a SID fail the cast and count as
        // untrusted.
        var sid = owner as SecurityIdentifier;
        return sid != null && (sid == LocalSystem || sid == Administrators);
    }

    public static void EnsurePrivateFolder(string dir)
    {
        // The parent is secured first with read access for Users, then the folder itself without
        // it, so the folder sits under a parent that ordinary users cannot modify.
        Secure(Path.GetDirectoryName(Path.GetFullPath(dir))!, true);
        Secure(dir, false);
        // Files and subfolders not owned by a trusted SID, and links, are deleted. They could have
        // been planted before the lock was applied, and a planted subfolder may keep its own
        // protected rules.
        foreach (var file in new DirectoryInfo(dir).GetFiles())
        {
            if (!IsTrusted(file.GetAccessControl().GetOwner(typeof(SecurityIdentifier)))
                || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                Log?.Invoke("Güvenilmeyen dosya silindi: " + file.FullName);
                file.Delete();
            }
        }
        foreach (var sub in new DirectoryInfo(dir).GetDirectories())
        {
            bool reparse = sub.Attributes.HasFlag(FileAttributes.ReparsePoint);
            if (reparse || !IsTrusted(sub.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
            {
                Log?.Invoke("Güvenilmeyen klasör silindi: " + sub.FullName);
                // A folder link is removed only as a link; a real folder goes with its contents.
                sub.Delete(!reparse);
            }
        }
    }

    /// <summary>
    /// Applies a protected access list with owner Administrators, deleting first any existing
    /// folder that is a link or has an untrusted owner.
    /// </summary>
    private static void Secure(string dir, bool usersCanRead)
    {
        var info = new DirectoryInfo(dir);
        if (info.Exists)
        {
            bool reparse = info.Attributes.HasFlag(FileAttributes.ReparsePoint);
            if (reparse || !IsTrusted(info.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
            {
                Log?.Invoke("Güvenilmeyen klasör silindi (" + (reparse ? "bağlantı noktası" : "sahibi kullanıcı") + "): " + dir);
                if (reparse)
                    Directory.Delete(dir);
                else
                    info.Delete(true);
                // Refresh updates Exists after the deletion, so the creation branch below runs.
                info.Refresh();
            }
        }

        var security = new DirectorySecurity();
        security.SetOwner(Administrators);
        // Protection with preserveInheritance false drops all inherited rules, leaving only the
        // rules added below.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        if (usersCanRead)
        {
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }

        if (!info.Exists)
        {
            // Creates any missing ancestors first, so that Create can apply the security
            // descriptor while it creates the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
            info.Create(security);
            return;
        }
        info.SetAccessControl(security);
    }
}
