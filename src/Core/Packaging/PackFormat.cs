/*
 * Shared definitions for the pack format: the chunk and component records that the manifest
 * describes, the signature and format version that open a pack, and the SHA-256 helpers the reader
 * uses to check the manifest, each chunk and each whole component.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SuiteSetup.Core.Packaging
{
    /// <summary>
    /// Written as one byte per chunk in the manifest: Stored keeps the bytes as they are, while
    /// Deflate means they must be inflated to the chunk's Length.
    /// </summary>
    public enum ChunkMethod : byte
    {
        Stored=0,
        Deflate=1
    }

    /// <summary>
    /// Una porzione del contenuto di un componente, con la sua posizione nel pacchetto
    /// e lo SHA-256 del contenuto decompresso.
    /// </summary>
    public sealed record PackChunk(long Offset,int StoredLength,int Length,ChunkMethod Method,byte[] Sha256);

    public sealed record PackComponent(string Id,string Version,string RelativePath,long Length,byte[] Sha256,IReadOnlyList<int> Chunks);

    public static class PackFormat
    {
        public static readonly byte[] Magic=Encoding.ASCII.GetBytes("CPPACK");
        public const ushort Version=1;

        public const int MaxManifestBytes=16*1024*1024;
        /// <summary>
        /// Size in bytes of a SHA-256 digest, and of every hash field in the pack.
        /// </summary>
        public const int HashLength=32;

        public static SHA256 CreateHash()
        {
            return new SHA256Cng();
        }

        public static byte[] Hash(byte[] data,int offset,int count)
        {
            using(SHA256 sha=CreateHash())
                return sha.ComputeHash(data,offset,count);
        }

        public static string ToHex(byte[] hash)
        {
            StringBuilder sb=new StringBuilder(hash.Length*2);
            // Two lowercase hex digits per byte, so a 32-byte hash gives 64 characters.
            foreach(byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static bool SameHash(byte[] a,byte[] b)
        {
            if(a.Length!=b.Length)
                return false;

            // ORs together the XOR of every byte pair, so all bytes are compared with no early
            // exit on the first difference.
            int diff=0;
            for(int i=0;i<a.Length;i++)
                diff|=a[i]^b[i];
            return diff==0;
        }
    }
}
