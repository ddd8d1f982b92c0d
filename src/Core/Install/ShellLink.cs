using System;
using System.IO;
using System.Text;

namespace SuiteSetup.Core.Install
{
    /// <summary>
    /// Scrive un collegamento .lnk nel formato binario Shell Link: intestazione, LinkInfo con il percorso
    /// locale (ANSI e Unicode) e cartella di lavoro. Senza COM, così gira uguale anche nei test.
    /// </summary>
    public static class ShellLink
    {
        private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");
        private const int HasLinkInfo = 0x02;
        private const int HasWorkingDir = 0x10;
        private const int IsUnicode = 0x80;
        private const int LinkInfoHeaderSize = 0x24;
        private const int VolumeIdSize = 0x11;

        public static void Write(string file, string target, string workingDirectory)
        {
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory);

            // ShellLinkHeader, 76 byte: date, dimensione, icona, tasti e riservati a zero; finestra normale.
            writer.Write(0x4C);
            writer.Write(LinkClsid.ToByteArray());
            writer.Write(HasLinkInfo | HasWorkingDir | IsUnicode);
            writer.Write(0);
            writer.Write(new byte[8 * 3 + 4 + 4]);
            writer.Write(1);
            writer.Write(new byte[2 + 2 + 4 + 4]);

            // LinkInfo: VolumeID di un disco fisso senza etichetta, poi LocalBasePath e un suffisso vuoto,
            // in ANSI e in Unicode: un nome fuori dalla code page (es. "Łukasz") resta giusto nel secondo.
            var basePath = Encoding.Default.GetBytes(target + "\0");
            var basePathUnicode = Encoding.Unicode.GetBytes(target + "\0");
            var basePathOffset = LinkInfoHeaderSize + VolumeIdSize;
            var suffixOffset = basePathOffset + basePath.Length;
            var basePathOffsetUnicode = suffixOffset + 1;
            var suffixOffsetUnicode = basePathOffsetUnicode + basePathUnicode.Length;
            writer.Write(suffixOffsetUnicode + 2);
            writer.Write(LinkInfoHeaderSize);
            writer.Write(1);
            writer.Write(LinkInfoHeaderSize);
            writer.Write(basePathOffset);
            writer.Write(0);
            writer.Write(suffixOffset);
            writer.Write(basePathOffsetUnicode);
            writer.Write(suffixOffsetUnicode);
            writer.Write(VolumeIdSize);
            writer.Write(3);
            writer.Write(0);
            writer.Write(0x10);
            writer.Write((byte)0);
            writer.Write(basePath);
            writer.Write((byte)0);
            writer.Write(basePathUnicode);
            writer.Write((short)0);

            // StringData: la cartella di lavoro, in UTF-16 con il numero di caratteri davanti.
            writer.Write((ushort)workingDirectory.Length);
            writer.Write(Encoding.Unicode.GetBytes(workingDirectory));
            writer.Write(0);
            writer.Flush();
            File.WriteAllBytes(file, memory.ToArray());
        }
    }
}
