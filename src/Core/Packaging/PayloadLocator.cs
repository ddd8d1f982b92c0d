/*
 * Attaches a package to the end of a setup executable and finds it again. Append copies the setup
 * program without any earlier payload, pads to eight bytes, appends the package, pads again and
 * writes a 40-byte trailer. Locate searches backwards from the end of the file, or from the start
 * of an Authenticode table that closes it. CertificateTableStart finds that table by reading the
 * PE header. A trailer is accepted only if its three values are consistent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SuiteSetup.Core.Packaging
{
    /// <summary>
    /// Il pacchetto è in coda all'eseguibile di setup, prima dell'eventuale firma Authenticode, seguito da un
    /// trailer fisso:
    ///   Int64  lunghezza dell'eseguibile di setup senza pacchetto
    ///   Int64  offset del corpo
    ///   Int64  lunghezza del corpo
    ///   16 byte "CLIPROTO-PAYLOAD"
    /// </summary>
    public sealed record PayloadLocation(long SetupLength, long PayloadOffset, long PayloadLength);

    public static class PayloadLocator
    {
        /// <summary>
        /// Three Int64 values (24 bytes) plus the 16-byte magic.
        /// </summary>
        public const int TrailerLength = 40;
        public static readonly byte[] TrailerMagic = Encoding.ASCII.GetBytes("CLIPROTO-PAYLOAD");

        /// <summary>Null se l'eseguibile non ha il trailer.</summary>
        public static PayloadLocation? Locate(string exePath)
        {
            using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return Locate(stream);
        }

        /// <summary>
        /// Cerca il trailer a fine file oppure subito prima della tabella dei certificati, ammettendo fino a
        /// sette byte di riempimento.
        /// </summary>
        public static PayloadLocation? Locate(Stream exe)
        {
            var limit = CertificateTableStart(exe) ?? exe.Length;
            var buffer = new byte[TrailerLength];
            // Up to seven bytes may lie between the trailer's end and limit; with limit 1552,
            // start positions 1512 down to 1505 are tried.
            for (int slack = 0; slack < 8; slack++)
            {
                var position = limit - slack - TrailerLength;
                if (position < 0)
                {
                    break;
                }
                exe.Position = position;
                // A short read, or bytes 24 to 39 not matching TrailerMagic under
                // PackFormat.SameHash, moves on to the next slack value.
                if (!ReadFully(exe, buffer)
                    || !PackFormat.SameHash(buffer.Skip(24).ToArray(), TrailerMagic))
                {
                    continue;
                }
                var setup = BitConverter.ToInt64(buffer, 0);
                var offset = BitConverter.ToInt64(buffer, 8);
                var length = BitConverter.ToInt64(buffer, 16);
                // Rejects a false match unless a non-empty setup ends at or before the payload and
                // a non-empty payload ends at or before the trailer.
                if (setup > 0 && setup <= offset && length > 0 && offset + length <= position)
                {
                    return new PayloadLocation(setup, offset, length);
                }
            }
            return null;
        }

        /// <summary>
        /// For a 1001-byte setup and a 500-byte package, setupLength is 1001 and offset is 1008
        /// after padding. Length is 500, padding runs to 1512, and the trailer ends at 1552.
        /// </summary>
        public static PayloadLocation Append(string setupExe, string packFile, string outputExe)
        {
            var temp = outputExe + ".tmp";
            PayloadLocation location;
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                long setupLength;
                using (var input = new FileStream(setupExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A setup that already carries a payload is copied only up to SetupLength,
                    // which drops the old package, its trailer and anything after them.
                    var existing = Locate(input);
                    CopyRange(input, 0, existing?.SetupLength ?? input.Length, output);
                    setupLength = output.Position;
                }
                Pad(output);
                var offset = output.Position;
                using (var pack = new FileStream(packFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    pack.CopyTo(output);
                }
                var length = output.Position - offset;
                Pad(output);
                var writer = new BinaryWriter(output);
                writer.Write(setupLength);
                writer.Write(offset);
                writer.Write(length);
                writer.Write(TrailerMagic);
                writer.Flush();
                location = new PayloadLocation(setupLength, offset, length);
            }
            // The file is built as .tmp and moved over outputExe only once it is complete.
            if (File.Exists(outputExe))
            {
                File.Delete(outputExe);
            }
            File.Move(temp, outputExe);
            return location;
        }

        /// <summary>
        /// A source that ends before count bytes throws EndOfStreamException.
        /// </summary>
        public static void CopyRange(Stream source, long offset, long count, Stream destination)
        {
            source.Position = offset;
            var buffer = new byte[64 * 1024];
            while (count > 0)
            {
                var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                destination.Write(buffer, 0, read);
                count -= read;
            }
        }

        /// <summary>
        /// Inizio della tabella dei certificati Authenticode letta dall'header PE, solo se la tabella chiude il
        /// file; altrimenti null.
        /// </summary>
        internal static long? CertificateTableStart(Stream exe)
        {
            try
            {
                if (exe.Length < 0x40)
                {
                    return null;
                }
                var reader = new BinaryReader(exe, Encoding.ASCII, leaveOpen: true);
                exe.Position = 0;
                // Requires the DOS signature; the Int32 at 0x3C gives the PE header offset.
                if (reader.ReadUInt16() != 0x5A4D)
                {
                    return null;
                }
                exe.Position = 0x3C;
                var peOffset = reader.ReadInt32();
                if (peOffset <= 0 || peOffset > exe.Length - 0x100)
                {
                    return null;
                }
                exe.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550)
                {
                    return null;
                }
                // The optional header follows the 4-byte signature and 20-byte COFF header. Its
                // magic selects PE32 or PE32+, whose directory count is at offset 92 or 108.
                var optional = peOffset + 4 + 20;
                exe.Position = optional;
                var magic = reader.ReadUInt16();
                var directories = magic == 0x010B ? 92 : magic == 0x020B ? 108 : 0;
                if (directories == 0)
                {
                    return null;
                }
                exe.Position = optional + directories;
                // The certificate table is data directory 4, so at least five entries are needed.
                if (reader.ReadUInt32() <= 4)
                {
                    return null;
                }
                // Skips the count and four 8-byte directory entries.
                exe.Position = optional + directories + 4 + 4 * 8;
                long offset = reader.ReadUInt32();
                long size = reader.ReadUInt32();
                // The table start is returned only if the table ends within 8 bytes of the file's
                // end.
                return offset > 0 && size > 0 && offset + size <= exe.Length && exe.Length - (offset + size) <= 8
                    ? offset
                    : null;
            }
            catch (EndOfStreamException)
            {
                // A truncated header counts as having no table.
                return null;
            }
        }

        private static void Pad(Stream output)
        {
            // Pads with zero bytes to a multiple of 8, e.g. 1001 becomes 1008.
            while (output.Position % 8 != 0)
            {
                output.WriteByte(0);
            }
        }

        /// <summary>
        /// Returns false if the stream ends before the buffer is full.
        /// </summary>
        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                var read = stream.Read(buffer, done, buffer.Length - done);
                if (read == 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }
    }
}
