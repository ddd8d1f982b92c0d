using System;
using System.IO;
using SuiteSetup.Core.Packaging;

namespace SuiteSetup.Core.Install
{
    /// <summary>Il programma di installazione senza pacchetto: i primi Length byte di File.</summary>
    public sealed record UninstallerSource(string File, long Length)
    {
        public void CopyTo(Stream destination)
        {
            using var input = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            PayloadLocator.CopyRange(input, 0, Length, destination);
        }
    }

    /// <summary>Il pacchetto dei prodotti: accodato all'eseguibile, o in un file a parte (--payload).</summary>
    public sealed class SetupPackage : IDisposable
    {
        private SetupPackage(PackReader? pack, UninstallerSource uninstaller)
        {
            Pack = pack;
            Uninstaller = uninstaller;
        }

        /// <summary>Null se non c'è pacchetto (l'Uninstall.exe installato): si può solo disinstallare.</summary>
        public PackReader? Pack { get; }

        /// <summary>Quello che il motore scrive come Uninstall.exe.</summary>
        public UninstallerSource Uninstaller { get; }

        /// <summary>Un pacchetto danneggiato dà PackCorruptException.</summary>
        public static SetupPackage Open(string setupExe, string? payloadFile)
        {
            var stream = new FileStream(setupExe, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024);
            try
            {
                var location = PayloadLocator.Locate(stream);
                var uninstaller = new UninstallerSource(setupExe, location?.SetupLength ?? stream.Length);
                if (payloadFile == null && location != null)
                    return new SetupPackage(PackReader.Open(stream, location.PayloadOffset, location.PayloadLength, ownsStream: true), uninstaller);

                // Il pacchetto, se c'è, è in payloadFile: l'eseguibile non serve più.
                stream.Dispose();
                return new SetupPackage(payloadFile == null ? null : PackReader.Open(payloadFile), uninstaller);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        public void Dispose() => Pack?.Dispose();
    }
}
