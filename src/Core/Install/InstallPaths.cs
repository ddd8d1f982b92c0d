using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SuiteSetup.Core.Install
{
    /// <summary>Regole sulle cartelle scelte per l'installazione.</summary>
    public static class InstallPaths
    {
        /// <summary>Lunghezza massima della cartella d'installazione.</summary>
        public const int MaxLength = 150;

        /// <summary>DOS 8.3 allo specifico: GetFullPathName non sempre lo risolve.</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathName(string shortPath, StringBuilder longPath, int size);
        private static bool IsAsciiLetter(char c) => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z');
        /// <summary>
        /// Windows device names, with or without an extension and in any case: "com1" and "nul.txt"
        /// both match.
        /// </summary>
        private static readonly Regex ReservedName = new(

            @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Null se la cartella si può usare, altrimenti la chiave path.err.* del perché. normalized è il
        /// percorso completo senza separatore finale.
        /// </summary>
        public static string? Validate(string? path, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(path)) return "path.err.empty";

            // Unità, ':' e '\'; dove i percorsi non hanno unità (Mono su Linux), '/'.
            var drive = path!.Length >= 3 && IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\';
            var unix = Path.DirectorySeparatorChar == '/' && path[0] == '/' && !path.StartsWith("//", StringComparison.Ordinal);
            if (!drive && !unix) return "path.err.notAbsolute";
            if (path.Length > MaxLength) return "path.err.tooLong";

            var trimmed = path.TrimEnd('\\', '/');
            var rest = trimmed.Substring(Math.Min(trimmed.Length, drive ? 3 : 1));
            if (rest.Length == 0) return "path.err.root";

            foreach (var part in rest.Split('\\', '/'))
            {
                if (part.Length == 0 || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)
                    || part.Any(c => c < 32 || "\"<>|:*?".IndexOf(c) >= 0) || ReservedName.IsMatch(part))
                {
                    return "path.err.invalidName";
                }
            }

            normalized = Normalize(trimmed);
            return null;
        }

        /// <summary>True se path è folder o è dentro folder.</summary>
        public static bool IsInsideOrEqual(string path, string folder)
        {
            // Both sides are normalized, so a relative form, a trailing backslash or an 8.3 short
            // name still compares equal.
            var p = Normalize(path);
            var f = Normalize(folder);

            // The appended "\" keeps "C:\App" from counting as inside "C:\Apps".
            return p.Equals(f, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(f + @"\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True se i due percorsi indicano la stessa cartella.</summary>
        public static bool SamePath(string? a, string? b) => a != null && b != null && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>La cartella esistente più vicina a path salendo dalle parti.</summary>
        public static string? NearestExistingFolder(string path)
        {
            try
            {
                // An invalid path makes GetFullPath throw, and the catch turns that into null. The
                // loop ends at the drive root, whose parent is null.
                var folder = Path.GetFullPath(path);

                while (!string.IsNullOrEmpty(folder))
                {
                    if (Directory.Exists(folder)) return folder;

                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>Se lì si può creare una cartella, provando a crearne una per davvero.</summary>
        public static bool CanWrite(string path)
        {
            // The target folder may not exist yet, so the test is made in its nearest existing
            // parent.
            var folder = NearestExistingFolder(path);

            if (folder == null) return false;

            // A new GUID in every name keeps concurrent runs and any leftover file from colliding.
            var probe = Path.Combine(folder, $".setup-write-test-{Guid.NewGuid():N}.tmp");

            try
            {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Percorso normalizzato (assoluto, senza \ finale, nomi brevi 8.3 espansi perché comparabile).</summary>
        private static string Normalize(string path)
        {
            try
            {
                var full = Path.GetFullPath(path).TrimEnd('\\');

                // GetLongPathName only resolves paths that exist, and only paths with '~' can hold
                // a short name.
                if (full.IndexOf('~') >= 0 && (File.Exists(full) || Directory.Exists(full)))
                {
                    var buffer = new StringBuilder(1024);
                    // 0 means failure. A result at or above the capacity is the size that would be
                    // needed, so the buffer was too small and the short form is kept.
                    if (GetLongPathName(full, buffer, buffer.Capacity) is > 0 and var len && len < buffer.Capacity)
                    {
                        full = buffer.ToString().TrimEnd('\\');
                    }
                }

                return full;
            }
            catch (Exception) { return path.TrimEnd('\\'); }
        }
    }
}
