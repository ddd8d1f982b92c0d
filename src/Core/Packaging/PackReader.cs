/*
 * Opens a pack from a file or from a region of a larger stream and checks its fixed header:
 * signature, format version, manifest length, manifest bytes and the manifest's own SHA-256. It
 * then parses the manifest into chunk and component lists, rejecting bad counts, lengths, indexes
 * and paths before any data is read. Extraction walks a component's chunk indexes in order. Each
 * chunk is read and checked against its hash, then written out, and the whole component is finally
 * checked against its length and hash. Every chunk read goes through the one shared stream under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SuiteSetup.Core.Packaging
{
    /// <summary>
    /// Il pacchetto non è integro o non è leggibile da questa versione.
    /// </summary>
    public sealed class PackCorruptException:Exception
    {
        public PackCorruptException(string message):base(message) { }
        public PackCorruptException(string message,Exception inner):base(message,inner) { }
    }

    /// <summary>
    /// Accesso ai pacchetti costruiti da <see cref="PackWriter"/>.
    /// </summary>
    public sealed class PackReader:IDisposable
    {
        // Per tagliare l'allocazione di un manifesto corrotto o malevolo prima della lettura.
        // Sta sopra `ContentChunker.MaxSize` (256 KB) con margine per cambi di parametri.
        private const int MaxChunkLength=16*1024*1024;

        /// <summary>
        /// Shared by every ReadChunk call; it is closed by Dispose only when _ownsStream is true.
        /// </summary>
        private readonly Stream _stream;
        private readonly bool _ownsStream;
        /// <summary>
        /// Absolute stream position where the data region begins; each chunk's Offset is measured
        /// from here.
        /// </summary>
        private readonly long _dataStart;
        private readonly long _dataLength;
        /// <summary>
        /// Serializes the Position-then-Read pair on _stream, so readers on different threads
        /// cannot move each other's position.
        /// </summary>
        private readonly object _sync=new object();

        private PackReader(Stream stream,bool ownsStream,long dataStart,long dataLength,
            string suiteVersion,IReadOnlyList<PackChunk> chunks,IReadOnlyList<PackComponent> components)
        {
            _stream=stream;
            _ownsStream=ownsStream;
            _dataStart=dataStart;
            _dataLength=dataLength;
            SuiteVersion=suiteVersion;
            Chunks=chunks;
            Components=components;
        }

        public string SuiteVersion { get; }
        public IReadOnlyList<PackChunk> Chunks { get; }
        public IReadOnlyList<PackComponent> Components { get; }

        public static PackReader Open(string file)
        {
            FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024);
            try
            {
                // The whole file is the pack, and the reader takes ownership of the stream.
                return Open(stream,0,stream.Length,ownsStream:true);
            }
            catch
            {
                // Until a reader exists, nothing else can close the file, so a failed open must
                // dispose it here.
                stream.Dispose();
                throw;
            }
        }

        public static PackReader Open(Stream stream,long offset,long length,bool ownsStream)
        {
            try
            {
                // The pack may start at any offset within a larger stream; length bounds it from
                // there.
                stream.Position=offset;
                BinaryReader header=new BinaryReader(stream,Encoding.UTF8,leaveOpen:true);

                byte[] magic=header.ReadBytes(PackFormat.Magic.Length);
                // ReadBytes returns fewer bytes at end of stream, so a file shorter than the
                // signature fails here on the length check.
                if(!PackFormat.SameHash(magic,PackFormat.Magic))
                    throw new PackCorruptException("Firma del pacchetto assente");

                ushort version=header.ReadUInt16();
                if(version!=PackFormat.Version)
                    throw new PackCorruptException("Formato del pacchetto "+version+" non supportato (atteso "+PackFormat.Version+")");

                int manifestLength=header.ReadInt32();
                // Signature (6 bytes) plus version (2) plus manifest length (4), 12 bytes in all.
                int fixedLength=PackFormat.Magic.Length+2+4;
                // The manifest is capped at MaxChunkLength, and header, manifest and its hash must
                // fit within length: with length 100 and a 60-byte manifest, 12+60+32=104 is
                // rejected.
                if(manifestLength<=0 || manifestLength>MaxChunkLength || fixedLength+manifestLength+PackFormat.HashLength>length)
                    throw new PackCorruptException("Lunghezza del manifesto non valida ("+manifestLength+")");

                byte[] manifest=ReadExactly(header,manifestLength);
                byte[] manifestHash=ReadExactly(header,PackFormat.HashLength);
                if(!PackFormat.SameHash(PackFormat.Hash(manifest,0,manifest.Length),manifestHash))
                    throw new PackCorruptException("Manifesto del pacchetto danneggiato (SHA-256 diverso)");

                // With offset 0 and a 1000-byte manifest, data starts at 12+1000+32=1044.
                long dataStart=offset+fixedLength+manifestLength+PackFormat.HashLength;
                // The data region runs to the end of the pack region, so chunk bounds are checked
                // against this.
                long dataLength=offset+length-dataStart;

                (string suiteVersion,IReadOnlyList<PackChunk> chunks,IReadOnlyList<PackComponent> components)=
                    ParseManifest(manifest,dataLength);

                return new PackReader(stream,ownsStream,dataStart,dataLength,suiteVersion,chunks,components);
            }
            catch(EndOfStreamException ex)
            {
                // Truncation during the header, or in ParseManifest's ReadExactly calls, is
                // reported as a corrupt pack; other exceptions propagate unchanged.
                throw new PackCorruptException("Pacchetto troncato",ex);
            }
        }

        public PackComponent? Find(string id)
        {
            // Returns the first component whose id matches, ignoring case, or null when none does.
            return Components.FirstOrDefault(c=>string.Equals(c.Id,id,StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Disambigua per percorso quando un id compare in più componenti.
        /// </summary>
        public PackComponent? Find(string id,string relativePath)
        {
            return Components.FirstOrDefault(c=>
                string.Equals(c.Id,id,StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.RelativePath,relativePath,StringComparison.OrdinalIgnoreCase));
        }

        public void Extract(PackComponent component,Stream destination,Action<long>? progress=null,CancellationToken cancellation=default)
        {
            // One incremental hash spans all chunks, giving the SHA-256 of the component's full
            // content.
            using(SHA256 sha=PackFormat.CreateHash())
            {
                long written=0;
                foreach(int chunkIndex in component.Chunks)
                {
                    cancellation.ThrowIfCancellationRequested();

                    // ReadChunk has already checked this chunk's own hash, so only verified bytes
                    // reach destination.
                    byte[] data=ReadChunk(chunkIndex);
                    sha.TransformBlock(data,0,data.Length,null,0);
                    destination.Write(data,0,data.Length);

                    written+=data.Length;
                    // Receives the cumulative byte count, not the size of this chunk.
                    progress?.Invoke(written);
                }

                // The hash is only available after the final block call.
                sha.TransformFinalBlock(Array.Empty<byte>(),0,0);

                // By the time this throws, all chunks have already been written to destination.
                if(written!=component.Length || !PackFormat.SameHash(sha.Hash,component.Sha256))
                    throw new PackCorruptException(component.RelativePath+": contenuto estratto diverso dall'originale (SHA-256)");
            }
        }

        public void VerifyAll(CancellationToken cancellation=default)
        {
            // Reads and checks every chunk once and discards the data; a chunk shared by several
            // components is checked only once.
            for(int i=0;i<Chunks.Count;i++)
            {
                cancellation.ThrowIfCancellationRequested();
                ReadChunk(i);
            }
        }

        internal byte[] ReadChunk(int index)
        {
            // An index outside Chunks throws from the list before any read.
            PackChunk chunk=Chunks[index];
            byte[] stored=new byte[chunk.StoredLength];

            lock(_sync)
            {
                _stream.Position=_dataStart+chunk.Offset;

                int done=0;
                // A Read may return fewer bytes than asked, so it loops until the chunk is full; a
                // 0 return means the data ended early.
                while(done<stored.Length)
                {
                    int read=_stream.Read(stored,done,stored.Length-done);
                    if(read==0)
                        throw new PackCorruptException("Pacchetto troncato (blocco "+index+")");
                    done+=read;
                }
            }

            byte[] data;
            // ParseManifest admits Stored only when StoredLength equals Length, so the raw bytes
            // are already the full chunk.
            if(chunk.Method==ChunkMethod.Stored)
            {
                data=stored;
            }
            else
            {
                // Length is capped at MaxChunkLength during parsing, which bounds this allocation.
                data=new byte[chunk.Length];
                try
                {
                    using(DeflateStream inflater=new DeflateStream(new MemoryStream(stored),CompressionMode.Decompress))
                    {
                        int done=0;
                        while(done<data.Length)
                        {
                            int read=inflater.Read(data,done,data.Length-done);
                            if(read==0)
                                throw new PackCorruptException("Blocco "+index+" del pacchetto più corto del previsto");
                            done+=read;
                        }
                    }
                }
                catch(InvalidDataException ex)
                {
                    // Malformed deflate data is reported as a corrupt pack, like the other read
                    // failures.
                    throw new PackCorruptException("Blocco "+index+" del pacchetto non decomprimibile",ex);
                }
            }

            // Verificato subito, prima che chi chiama possa scrivere qualcosa su disco.
            if(!PackFormat.SameHash(PackFormat.Hash(data,0,data.Length),chunk.Sha256))
                throw new PackCorruptException("Blocco "+index+" del pacchetto danneggiato (SHA-256 diverso)");

            return data;
        }

        public void Dispose()
        {
            if(_ownsStream)
                _stream.Dispose();
        }

        private static (string suiteVersion,IReadOnlyList<PackChunk> chunks,IReadOnlyList<PackComponent> components)
            ParseManifest(byte[] manifest,long dataLength)
        {
            // Strings are length-prefixed UTF-8 as BinaryReader reads them, and fields come in a
            // fixed order with no tags.
            using(BinaryReader reader=new BinaryReader(new MemoryStream(manifest),Encoding.UTF8))
            {
                string suiteVersion=reader.ReadString();

                int chunkCount=reader.ReadInt32();
                // Each chunk entry takes 8+4+4+1+32 = 49 bytes, so a 4900-byte manifest can list
                // at most 100 chunks; this caps the list's preallocation.
                if(chunkCount<0 || chunkCount>manifest.Length/49)
                    throw new PackCorruptException("Numero di blocchi non valido ("+chunkCount+")");

                List<PackChunk> chunks=new List<PackChunk>(chunkCount);
                for(int i=0;i<chunkCount;i++)
                {
                    long offset=reader.ReadInt64();
                    int storedLength=reader.ReadInt32();
                    int length=reader.ReadInt32();
                    ChunkMethod method=(ChunkMethod)reader.ReadByte();
                    byte[] sha256=ReadExactly(reader,PackFormat.HashLength);

                    // Stored needs equal stored and decompressed lengths; Deflate accepts any
                    // pair. Any other byte value is rejected.
                    bool validMethod=method==ChunkMethod.Deflate || (method==ChunkMethod.Stored && storedLength==length);
                    // Each chunk must lie wholly inside the data region, and its decompressed size
                    // within MaxChunkLength.
                    if(!validMethod || offset<0 || storedLength<=0 || length<=0 || length>MaxChunkLength || offset+storedLength>dataLength)
                        throw new PackCorruptException("Blocco "+i+" del manifesto non valido");

                    chunks.Add(new PackChunk(offset,storedLength,length,method,sha256));
                }

                int componentCount=reader.ReadInt32();
                // A pack must hold between 1 and 512 components.
                if(componentCount<=0 || componentCount>512)
                    throw new PackCorruptException("Numero di componenti non valido ("+componentCount+")");

                List<PackComponent> components=new List<PackComponent>(componentCount);
                for(int i=0;i<componentCount;i++)
                {
                    string id=reader.ReadString();
                    string version=reader.ReadString();
                    string relativePath=reader.ReadString();
                    long length=reader.ReadInt64();
                    byte[] sha256=ReadExactly(reader,PackFormat.HashLength);

                    int count=reader.ReadInt32();
                    // Computed as long so the product cannot overflow int; the same chunk may be
                    // listed more than once.
                    if(count<0 || count>chunkCount*64L)
                        throw new PackCorruptException("Componente "+id+": numero di blocchi non valido");

                    int[] chunkIndexes=new int[count];
                    long total=0;
                    for(int c=0;c<count;c++)
                    {
                        int index=reader.ReadInt32();
                        if(index<0 || index>=chunkCount)
                            throw new PackCorruptException("Componente "+id+": blocco "+index+" inesistente");
                        chunkIndexes[c]=index;
                        // Sums decompressed lengths, so a component of chunks 10 KB and 6 KB must
                        // declare Length 16384.
                        total+=chunks[index].Length;
                    }

                    if(total!=length)
                        throw new PackCorruptException("Componente "+id+": lunghezza "+length+" diversa dalla somma dei blocchi "+total);

                    // Un percorso errato in un pacchetto di aggiornamento non deve poter uscire
                    // dalla cartella del prodotto.
                    if(!IsSafeRelativePath(relativePath))
                        throw new PackCorruptException("Componente "+id+": percorso non ammesso '"+relativePath+"'");

                    components.Add(new PackComponent(id,version,relativePath,length,sha256,chunkIndexes));
                }

                return (suiteVersion,chunks,components);
            }
        }

        /// <summary>
        /// Percorso relativo semplice, senza unità, radici UNC, `..` o caratteri non validi.
        /// </summary>
        internal static bool IsSafeRelativePath(string path)
        {
            // Empty, null or whitespace-only paths are rejected.
            if(string.IsNullOrWhiteSpace(path))
                return false;

            // Besides the platform's invalid characters, ':' excludes drive prefixes, and '*' and
            // '?' exclude wildcards.
            if(path.IndexOfAny(Path.GetInvalidPathChars())>=0 || path.IndexOfAny(new char[] { ':','*','?' })>=0)
                return false;

            // Rejects paths that begin with a slash or a backslash.
            if(Path.IsPathRooted(path))
                return false;

            foreach(string part in path.Split(new char[] { '\\','/' }))
            {
                // An empty part catches doubled separators, a leading or trailing separator and
                // UNC prefixes; "." and ".." are rejected anywhere.
                if(part.Length==0 || part=="." || part=="..")
                    return false;

                // Niente spazi ai bordi né punto finale in un nome.
                if(part.Trim()!=part || part.EndsWith(".",StringComparison.Ordinal))
                    return false;
            }
            // For example "bin/app.dll" passes, while "../x", "a//b", "name." and " a" fail.
            return true;
        }

        private static byte[] ReadExactly(BinaryReader reader,int count)
        {
            // ReadBytes returns a shorter array instead of throwing at end of stream; this turns
            // that case into EndOfStreamException, which Open reports as a truncated pack.
            byte[] data=reader.ReadBytes(count);
            if(data.Length!=count)
                throw new EndOfStreamException();
            return data;
        }
    }
}
