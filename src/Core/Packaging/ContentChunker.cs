using System;
using System.Collections.Generic;
using System.IO;

namespace SuiteSetup.Core.Packaging
{
    /// <summary>
    /// Divide un contenuto in blocchi a contenuto definito (content-defined chunking):
    /// il taglio cade dove c'è contenuto, non a distanza fissa dall'inizio.
    /// </summary>
    /// <remarks>
    /// Con un taglio a distanza fissa, appena un componente si accorcia o si allunga
    /// tutti i blocchi successivi spostano l'allineamento e risultano diversi.
    /// Tagliando dove il contenuto cade, un componente che cambia resta diverso e gli
    /// altri riusabili dal cache.
    ///
    /// L'algoritmo è FastCDC: una finestra scorrevole a hash gear, e taglio dove i bit
    /// selezionati dalla maschera sono tutti zero. Il seme di <see cref="Gear"/> è fisso
    /// per scelta, così i tagli sono uguali in qualunque versione e processo.
    /// </remarks>
    public static class ContentChunker
    {
        /// <summary>Dimensione minima di un blocco (l'ultimo può essere più corto).</summary>
        public const int MinSize = 16*1024;

        /// <summary>Dimensione massima: si taglia per forza anche senza contenuto riconoscibile.</summary>
        public const int MaxSize = 256*1024;

        // Taglia quando i 16 bit più alti dell'hash sono tutti a zero, quindi in media
        // ogni 65.536 byte oltre la dimensione minima.
        private const ulong CutMask=0xFFFF_0000_0000_0000;

        // Tabella gear: numeri pseudo-casuali a 64 bit, fissi nel codice e uguali in
        // qualunque versione e processo.
        private static readonly ulong[] Gear=BuildGear();

        /// <summary>
        /// One entry per byte value. Changing any constant here moves every cut, just like changing
        /// the seed.
        /// </summary>
        private static ulong[] BuildGear()
        {
            ulong[] gear=new ulong[256];
            ulong value=4858373892264129647UL; // seme fisso: cambiarlo obbliga a ricostruire tutto il cache
            for(int i=0;i<gear.Length;i++)
            {
                value+=0x9E3779B97F4A7C15UL; // φ, distribuisce gli incrementi (SplitMix64)
                ulong z=value;
                z=(z^(z>>30))*0xBF58476D1CE4E5B9UL;
                z=(z^(z>>27))*0x94D049BB133111EBUL;
                gear[i]=z^(z>>31);
            }
            return gear;
        }

        /// <summary>
        /// Legge il contenuto in memoria, un blocco alla volta.
        /// </summary>
        public static IEnumerable<byte[]> Split(Stream input)
        {
            // One buffer of MaxSize is reused for the whole stream. Each yielded block is a fresh
            // copy, so callers may keep it past the next iteration.
            byte[] buffer=new byte[MaxSize];
            int filled=0;
            bool ended=false;

            while(true)
            {
                // Riempie fino a `MaxSize` o fino a fine del flusso: un taglio trovato in
                // coda dipende da quello che viene dopo, quindi senza questo a cavallo di
                // ogni lettura il confine cambierebbe e un payload identico produrrebbe
                // blocchi diversi.
                while(!ended && filled<MaxSize)
                {
                    int read=input.Read(buffer,filled,MaxSize-filled);
                    if(read==0)
                        ended=true;
                    filled+=read;
                }

                // Reached only after the stream has ended and everything was yielded. Empty input
                // yields no blocks.
                if(filled==0)
                    yield break;

                int cut=FindCut(buffer,filled);
                byte[] block=new byte[cut];
                Buffer.BlockCopy(buffer,0,block,0,cut);
                yield return block;

                // Moves the unconsumed tail to the front, so the next search starts at the new
                // block's first byte.
                Buffer.BlockCopy(buffer,cut,buffer,0,filled-cut);
                filled-=cut;
            }
        }

        /// <summary>Ricerca di un taglio nei primi <paramref name="length"/> byte di <paramref name="data"/>.</summary>
        internal static int FindCut(byte[] data,int length)
        {
            // Only the last block of a stream can be this short, because before the end the buffer
            // always holds MaxSize bytes.
            if(length<=MinSize)
                return length;

            ulong hash=0;
            // Hashing starts at MinSize, so the earliest cut falls after MinSize + 1 bytes. Each
            // step shifts left by one, so a byte stops affecting the hash 64 bytes later and a cut
            // depends only on the last 64 bytes.
            for(int i=MinSize;i<length;i++)
            {
                hash=(hash<<1)+Gear[data[i]];
                if((hash&CutMask)==0)
                    return i+1;
            }
            // With no match the cut falls at the end of the data, e.g. 262,144 bytes for a full
            // buffer.
            return length;
        }
    }
}
