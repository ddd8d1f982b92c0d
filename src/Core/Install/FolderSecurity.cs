using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SuiteSetup.Core.Install
{
    /// <summary>
    /// Una cartella per tutti gli utenti in cui un utente qualsiasi può scrivere gli permetterebbe di
    /// mettere un programma che poi gira per tutti.
    /// </summary>
    public static class FolderSecurity
    {
        private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
            | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
            | (FileSystemRights)0x50000000; // GENERIC_WRITE e GENERIC_ALL

        private static readonly SecurityIdentifier[] Trusted =
        [
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
            new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"), // TrustedInstaller
            new(WellKnownSidType.CreatorOwnerSid, null),
        ];

        /// <summary>
        /// Null se solo SYSTEM, Administrators, TrustedInstaller, CREATOR OWNER e trusted possono scrivere,
        /// creare o cancellare; altrimenti la chiave path.err.insecureAllUsers. Una cartella che esiste
        /// (in manutenzione, quella installata) conta per le sue regole; una che non esiste ancora per
        /// quelle che erediterebbe dalla cartella esistente più vicina.
        /// </summary>
        public static string? CheckForAllUsers(string folder, bool maintenance, SecurityIdentifier? trusted)
        {
            var own = Directory.Exists(folder);
            var judged = own ? folder : InstallPaths.NearestExistingFolder(folder);
            return judged == null ? null : Check(Directory.GetAccessControl(judged), own, trusted);
        }

        /// <summary>Come CheckForAllUsers, sulle regole della cartella (own) o di quella da cui erediterebbe.</summary>
        public static string? Check(FileSystemSecurity security, bool own, SecurityIdentifier? trusted)
        {
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & WriteRights) == 0) continue;
                // Per una cartella che esiste conta ogni regola, anche solo da ereditare: la ricevono i file
                // installati. A quella nuova una regola arriva per le sottocartelle o, senza
                // NoPropagateInherit, per i file che vi si scrivono.
                if (!own && (rule.InheritanceFlags & InheritanceFlags.ContainerInherit) == 0
                         && ((rule.InheritanceFlags & InheritanceFlags.ObjectInherit) == 0
                             || (rule.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0)) continue;

                var sid = (SecurityIdentifier)rule.IdentityReference;
                if (sid != trusted && System.Array.IndexOf(Trusted, sid) < 0)
                    return "path.err.insecureAllUsers";
            }

            return null;
        }
    }
}
