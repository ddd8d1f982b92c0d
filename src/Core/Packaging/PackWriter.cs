/*
 * Builds a deduplicated package from source files and writes it to a stream. Write splits each
 * file with ContentChunker and stores each distinct chunk once, compressed when that helps, in a
 * temporary data file. For each component it records the ordered chunk indices that rebuild it.
 * The output is magic, format version, length-prefixed manifest and manifest hash, followed by the
 * data file, so chunk offsets count from the start of that data section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SuiteSetup.Core.Packaging
{
    public static class PackWriter
    {
        public static PackStats Write(Stream output, string suiteVersion, IReadOnlyList<PackSource> sources,
            Action<string>? log = null)
        {
            if (sources.Count == 0)
            {
                throw new ArgumentException("Nessun file da mettere nel pacchetto.", nameof(sources));
            }

            // Sources must be unique by Id plus RelativePath, ignoring case, so "App|bin/A.dll"
            // and "app|BIN/a.dll" collide and are rejected.
            var doubled = sources.GroupBy(s => s.Id + "|" + s.RelativePath, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (doubled is not null)
            {
                throw new ArgumentException("File ripetuto nel pacchetto: " + doubled.First().Id + " " + doubled.First().RelativePath,
                    nameof(sources));
            }

            // Chunks go to a temporary file first because the manifest that precedes them is known
            // only after every chunk is seen; the finally block deletes it even on failure.
            var data = Path.GetTempFileName();
            try
            {
                var chunks = new List<PackChunk>();
                // Keyed by the hex form of a chunk hash and shared across all sources, so a chunk
                // repeated within or between files is stored once.
                var byHash = new Dictionary<string, int>(StringComparer.Ordinal);
                var components = new List<PackComponent>();
                long original = 0;
                long unique = 0;
                int total = 0;
                using (var blob = new FileStream(data, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    foreach (var source in sources)
                    {
                        var indices = new List<int>();
                        long length = 0;
                        // Hashes the whole file while its chunks stream past, so the file is read
                        // only once.
                        using var hasher = PackFormat.CreateHash();
                        using (var input = new FileStream(source.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                        {
                            foreach (var chunk in ContentChunker.Split(input))
                            {
                                total++;
                                length += chunk.Length;
                                hasher.TransformBlock(chunk, 0, chunk.Length, null, 0);
                                var hash = PackFormat.Hash(chunk, 0, chunk.Length);
                                var key = PackFormat.ToHex(hash);
                                // A 4096-byte chunk found in two files is stored and added to
                                // unique once, but its index appears in both lists.
                                if (!byHash.TryGetValue(key, out var index))
                                {
                                    index = chunks.Count;
                                    byHash.Add(key, index);
                                    chunks.Add(Store(blob, chunk, hash));
                                    unique += chunk.Length;
                                }
                                indices.Add(index);
                            }
                        }

                        hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        original += length;
                        components.Add(new PackComponent(source.Id, source.Version, source.RelativePath, length, hasher.Hash!, indices));
                        // Reports mebibytes, e.g. 3,145,728 bytes logs as 3.0 MB.
                        log?.Invoke($"{source.Id}: {source.RelativePath} {length / 1_048_576.0:0.0} MB, {indices.Count} blocchi");
                    }
                }

                var manifest = BuildManifest(suiteVersion, chunks, components);
                // PackBytes is the difference between the Position values read before and after
                // writing, so output must support Position.
                var before = output.Position;
                var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
                writer.Write(PackFormat.Magic);
                writer.Write(PackFormat.Version);
                // The Int32 length precedes the manifest, and the manifest hash follows it.
                writer.Write(manifest.Length);
                writer.Write(manifest);
                writer.Write(PackFormat.Hash(manifest, 0, manifest.Length));
                // Pushes the header into output before the data file is appended.
                writer.Flush();
                using (var copy = new FileStream(data, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    copy.CopyTo(output);
                }
                output.Flush();
                return new PackStats(original, unique, output.Position - before, total, chunks.Count);
            }
            finally
            {
                File.Delete(data);
            }
        }

        /// <summary>
        /// Appends one chunk at the data file's current end. The Deflate form is kept only when
        /// strictly smaller: 4096 bytes compressing to 1200 give StoredLength 1200 and Length 4096.
        /// Otherwise both lengths are equal and the method is Stored.
        /// </summary>
        private static PackChunk Store(Stream data, byte[] chunk, byte[] hash)
        {
            var offset = data.Position;
            var compressed = new MemoryStream(chunk.Length);
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(chunk, 0, chunk.Length);
            }
            // Disposing the deflate stream above completes its output before Length is compared.
            if (compressed.Length < chunk.Length)
            {
                // GetBuffer may be longer than the data, hence the explicit length.
                data.Write(compressed.GetBuffer(), 0, (int)compressed.Length);
                return new PackChunk(offset, (int)compressed.Length, chunk.Length, ChunkMethod.Deflate, hash);
            }
            data.Write(chunk, 0, chunk.Length);
            return new PackChunk(offset, chunk.Length, chunk.Length, ChunkMethod.Stored, hash);
        }

        /// <summary>
        /// Writes the suite version, then each chunk's offset, lengths, method byte and hash, then
        /// each component with its chunk indices in rebuild order. Strings are length-prefixed,
        /// while hash arrays are written raw with no length.
        /// </summary>
        private static byte[] BuildManifest(string suiteVersion, IReadOnlyList<PackChunk> chunks,
            IReadOnlyList<PackComponent> components)
        {
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true);
            writer.Write(suiteVersion);
            writer.Write(chunks.Count);
            foreach (var chunk in chunks)
            {
                writer.Write(chunk.Offset);
                writer.Write(chunk.StoredLength);
                writer.Write(chunk.Length);
                writer.Write((byte)chunk.Method);
                writer.Write(chunk.Sha256);
            }
            writer.Write(components.Count);
            foreach (var component in components)
            {
                writer.Write(component.Id);
                writer.Write(component.Version);
                writer.Write(component.RelativePath);
                writer.Write(component.Length);
                writer.Write(component.Sha256);
                writer.Write(component.Chunks.Count);
                foreach (var index in component.Chunks)
                {
                    writer.Write(index);
                }
            }
            return memory.ToArray();
        }
    }

    public sealed record PackSource(string Id, string Version, string RelativePath, string SourceFile);

    public sealed record PackStats(long OriginalBytes, long UniqueBytes, long PackBytes, int Chunks, int UniqueChunks);
}
