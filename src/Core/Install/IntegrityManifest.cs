/*
 * Parses the integrity manifest and checks it against the program's actual files. Read takes the
 * raw file bytes and caps their size. It then decodes an outer JSON envelope whose "m" and "s"
 * fields are Base64 text, and decodes "m" again as the inner manifest JSON. It returns one Entry
 * per listed file, or throws InvalidDataException. Mismatch takes those entries plus the path,
 * SHA-256 bytes and length of each real file, and returns null only when the two sets match one to
 * one; otherwise it returns a message naming the first difference found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace SuiteSetup.Core.Install
{
    /// <summary>Le impronte dei file del programma: integrita.firma alla radice d'installazione.</summary>
    public static class IntegrityManifest
    {
        /// <summary>Il nome del manifesto.</summary>
        public const string FileName = "integrita.firma";

        /// <summary>Più di questo non è un manifesto di questo pacchetto.</summary>
        public const int MaxLength = 256 * 1024;

        /// <summary>Legge le voci del manifesto.</summary>
        /// <exception cref="InvalidDataException">
        /// Dimensione non valida, formato non leggibile o sconosciuto, manifesto o firma mancanti,
        /// voce non valida.
        /// </exception>
        public static IReadOnlyList<Entry> Read(byte[] fileBytes)
        {
            // Più di 256 KB il pacchetto non lo contiene.
            if (fileBytes.Length == 0 || fileBytes.Length > MaxLength)

                throw new InvalidDataException($"{FileName}: dimensione non valida ({fileBytes.Length} byte)");

            Manifest manifest;
            List<Entry> entries;
            try
            {
                // The envelope must be an object with "m" and "s" strings, and the manifest inside
                // "m" is itself JSON.
                var envelope = Deserialize<Envelope>(fileBytes);

                // An empty signature fails here. Text that is not valid Base64 throws
                // FormatException, which the catch below turns into InvalidDataException.
                if (string.IsNullOrEmpty(envelope.Manifest) || string.IsNullOrEmpty(envelope.Signature)

                    || Convert.FromBase64String(envelope.Signature).Length == 0)
                {
                    throw new InvalidDataException($"{FileName}: manifesto o firma mancanti");
                }

                manifest = Deserialize<Manifest>(Convert.FromBase64String(envelope.Manifest));
            }
            catch (Exception ex) when (ex is SerializationException or XmlException or FormatException or ArgumentException or InvalidCastException)
            {
                // Only parse and decode errors are wrapped here. The InvalidDataException thrown
                // just above is not in the filter, so it passes through unchanged.
                throw new InvalidDataException($"{FileName}: non è un manifesto di integrità leggibile ({ex.Message})", ex);
            }

            // This check runs outside the try, so an unknown version reports its number instead of
            // a parse error. A missing "file" array leaves Files null.
            if (manifest.Version != 1 || manifest.Files == null)

                throw new InvalidDataException($"{FileName}: formato {manifest.Version} sconosciuto o elenco dei file mancante");

            entries = [];
            foreach (var f in manifest.Files)
            {
                // One bad element rejects the whole manifest: a null element, an empty path or
                // hash, or a negative length. The hash text is not decoded at this point.
                if (f == null || string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Sha256) || f.Length < 0)

                    throw new InvalidDataException($"{FileName}: voce non valida");

                entries.Add(new Entry(f.Path, f.Sha256, f.Length));
            }

            return entries;
        }

        /// <summary>Il pacchetto com'è, per le voci; null se sono la stessa cosa, altrimenti perché no.</summary>
        /// <remarks>Chiavi ordinali: basta una maiuscola diversa perché una voce non corrisponda.</remarks>
        public static string? Mismatch(IReadOnlyList<Entry> entries, IEnumerable<(string Path, byte[] Sha256, long Length)> files)
        {
            var listed = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var e in entries)
            {
                // Duplicates are reported before any file is examined. Keys are ordinal, so
                // "A.dll" and "a.dll" count as two different paths.
                if (listed.ContainsKey(e.Path)) return $"{e.Path} elencato due volte";

                listed[e.Path] = e;
            }

            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (path, sha, length) in files)
            {
                names.Add(path);

                if (!listed.TryGetValue(path, out var e)) return $"{path} non è nel manifesto";

                // The file's raw hash bytes are Base64-encoded and compared with the stored text
                // exactly, so any difference in encoding counts as a mismatch.
                if (e.Length != length || e.Sha256Base64 != Convert.ToBase64String(sha)) return $"{path} diverso da quello del manifesto (impronta o dimensione)";
            }

            // This pass finds entries that have no file. For example, if the manifest lists a.dll
            // and b.dll but the files contain only a.dll, the message names b.dll.
            var added = entries.Select(e => e.Path).FirstOrDefault(p => !names.Contains(p));

            return added != null ? $"il manifesto elenca {added}, che non è un file del programma" : null;
        }

        private static T Deserialize<T>(byte[] json) where T : class
        {
            using var stream = new MemoryStream(json, false);

            // JSON "null", or an object that is not a T, yields null here. It becomes a
            // SerializationException, so Read's catch wraps it like any other parse error.
            return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T
                ?? throw new SerializationException("JSON vuoto");
        }

        /// <param name="Path">Percorso relativo alla radice, la barra è \.</param>
        /// <param name="Sha256Base64">Impronta SHA-256 in Base64.</param>
        /// <param name="Length">Dimensione in byte.</param>
        public sealed record Entry(string Path, string Sha256Base64, long Length);

        [DataContract]
        private sealed class Envelope
        {
            /// <summary>
            /// These short DataMember names must match the JSON keys exactly; any other keys are
            /// not read.
            /// </summary>
            [DataMember(Name = "m")]
            public string Manifest { get; set; } = string.Empty;

            [DataMember(Name = "s")]
            public string Signature { get; set; } = string.Empty;
        }

        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "v")]
            public int Version { get; set; }

            [DataMember(Name = "file")]
            public List<FileEntry>? Files { get; set; }
        }

        [DataContract]
        private sealed class FileEntry
        {
            [DataMember(Name = "p")]
            public string Path { get; set; } = string.Empty;

            [DataMember(Name = "h")]
            public string Sha256 { get; set; } = string.Empty;

            /// <summary>
            /// If "n" is absent, Length stays 0, which still passes Read's non-negative check.
            /// </summary>
            [DataMember(Name = "n")]
            public long Length { get; set; }
        }
    }
}
