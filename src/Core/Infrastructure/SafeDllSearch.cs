using System;
using System.Runtime.InteropServices;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Le DLL si cercano solo in System32, non accanto all'eseguibile scaricato.</summary>
    public static class SafeDllSearch
    {
        private const uint LoadLibrarySearchSystem32 = 0x00000800;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        /// <summary>False dove la chiamata manca (Windows vecchi, Mono).</summary>
        public static bool Applied { get; private set; }

        public static void Apply()
        {
            try
            {
                Applied = SetDefaultDllDirectories(LoadLibrarySearchSystem32);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Applied = false;
            }
        }
    }
}
