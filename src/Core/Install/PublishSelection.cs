using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SuiteSetup.Core.Install
{
    /// <summary>I file di una cartella di pubblicazione inclusi ed esclusi dall'installazione.</summary>
    public sealed record PublishSelection(IReadOnlyList<string> Included, IReadOnlyList<string> Excluded);

    /// <summary>Regole sui file del programma da installare.</summary>
    public static class ProgramFiles
    {
        /// <summary>Librerie native di Linux (.so, anche con numero di versione).</summary>
        private static readonly Regex LinuxLibrary = new(
            @"\.so(\.[0-9]+)*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Listed explicitly so separators, ':' and wildcards are rejected whatever
        /// GetInvalidFileNameChars returns.
        /// </summary>
        private static readonly char[] Forbidden = ['\\', '/', ':', '*', '?'];

        /// <summary>True se il nome è sicuro da mettere nella radice d'installazione.</summary>
        public static bool IsValidName(string name)
        {
            // Rejects blank names, leading or trailing spaces, and names over 200 characters.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() != name || name.Length > 200) return false;

            // Besides invalid characters, this rejects dot-leading or dot-ending names, "Data",
            // any .new or .old name and "Uninstall.exe", so a program file can never carry these
            // names.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(Forbidden) < 0 && !name.StartsWith(".", StringComparison.Ordinal) && !name.EndsWith(".", StringComparison.Ordinal) && !name.Equals("Data", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".new", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".old", StringComparison.OrdinalIgnoreCase) && !name.Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True se è una libreria nativa, di Windows o di Linux.</summary>
        public static bool IsNativeLibrary(string name, bool linux) => linux ? LinuxLibrary.IsMatch(name) : name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

        /// <summary>Sceglie i file da installare da una cartella di pubblicazione: quelli richiesti e le librerie native.</summary>
        public static PublishSelection SelectFromPublishFolder(string folder, string mainFile, IEnumerable<string> extraFiles, bool linux)
        {
            // Included starts with the main file, then the extras in the given order.
            var required = new[] { mainFile }.Concat(extraFiles).ToList();
            // Every required file is checked before the folder is listed, so a missing one fails
            // with no partial result.
            foreach (var name in required)
            {
                // Un file richiesto che manca ferma tutto.
                if (!IsValidName(name) || !File.Exists(Path.Combine(folder, name))) throw new FileNotFoundException($"File {name} non trovato in {folder}", Path.Combine(folder, name));
            }

            var included = new List<string>(required);

            var excluded = new List<string>();
            // Only top-level files are considered, sorted case-insensitively so the result comes
            // out in the same order every run.
            foreach (var path in Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // Quelli richiesti fino a qui sono in Included; si guarda solo gli altri.
                if (required.Contains(path!, StringComparer.OrdinalIgnoreCase)) continue;

                // Le librerie native si includono, il resto no.
                if (IsValidName(path) && IsNativeLibrary(path!, linux))
                {
                    included.Add(path!);
                }
                else
                {
                    // A name that fails IsValidName is excluded even if it looks like a native
                    // library.
                    excluded.Add(path!);
                }
            }

            return new PublishSelection(included, excluded);
        }

        /// <summary>Il nome del file in quella cartella della Suite, o null se è altrove.</summary>
        public static string? NameInFolder(SuiteProduct product, string relativePath)
        {
            // The trailing "\" keeps folder "A" from matching "A2\x.dll".
            var prefix = product.FolderName + @"\";

            if (!relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;

            var file = relativePath.Substring(prefix.Length);

            // "A\b.dll" gives "b.dll", while "A\sub\b.dll" gives "sub\b.dll", which the backslash
            // makes invalid, so the result is null.
            return IsValidName(file) ? file : null;
        }
    }
}
