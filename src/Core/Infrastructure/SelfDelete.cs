using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Il disinstallatore in uso non può cancellarsi da sé: lo fa un cmd.exe nascosto dopo l'uscita.</summary>
    public static class SelfDelete
    {
        /// <summary>Finito questo processo, cancella uninstaller e poi la cartella se vuota, riprovando per 30 secondi.</summary>
        public static void Schedule(string uninstaller, string folder, SetupLog log)
        {
            var command = $"/d /c for /l %i in (1,1,30) do @if exist \"{uninstaller}\" (timeout /t 1 /nobreak >nul & del /f /q \"{uninstaller}\" >nul 2>&1) & rd \"{folder}\" >nul 2>&1";
            try
            {
                using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Environment.SystemDirectory,
                });
                log.Info($"Eliminazione di {uninstaller} pianificata");
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                log.Error($"Eliminazione di {uninstaller} non pianificata", ex);
            }
        }
    }
}
