using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SuiteSetup.Core.Install;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Il log dell'installazione, in italiano; scrivibile da più thread.</summary>
    public sealed class SetupLog
    {
        public const string FileName = "MasterKontact-Setup.log";

        private readonly object _sync = new();

        /// <summary>
        /// Null: %TEMP%\MasterKontact-Setup.log, o %WINDIR%\Logs\MasterKontact-Setup.log in un processo
        /// elevato. Se il file non si può scrivere, Path è "" e il log non fa nulla.
        /// </summary>
        public SetupLog(string? path)
        {
            try
            {
                var full = System.IO.Path.GetFullPath(path ?? (Elevation.IsElevated
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", FileName)
                    : System.IO.Path.Combine(System.IO.Path.GetTempPath(), FileName)));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
                File.AppendAllText(full, string.Empty);
                Path = full;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Path = string.Empty;
            }
        }

        /// <summary>Percorso completo del file, "" se non scrivibile.</summary>
        public string Path { get; }

        /// <summary>Intestazione della sessione: versione, ora e argomenti.</summary>
        public void StartSession(string version, IEnumerable<string> args)
        {
            Write(Environment.NewLine + $"==== MasterKontact Setup {version}, {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} ====");
            Write("Argomenti: " + SetupCommandLine.Quote(args));
        }

        public void Info(string message) => Line("INFO ", message);

        public void Warn(string message) => Line("AVVISO", message);

        public void Error(string message, Exception? ex = null) => Line("ERRORE", ex == null ? message : message + ": " + ex);

        private void Line(string level, string message) =>
            Write($"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}");

        private void Write(string text)
        {
            if (Path.Length == 0) return;
            lock (_sync)
            {
                try
                {
                    File.AppendAllText(Path, text + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Il log non ferma mai l'installazione.
                    return;
                }
            }
        }
    }
}
