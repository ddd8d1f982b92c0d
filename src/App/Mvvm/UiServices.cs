using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using SuiteSetup.App.ViewModels;
using SuiteSetup.App.Views;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.Mvvm
{
    /// <summary>Dialoghi e processi: ciò che i ViewModel chiedono alla UI e al sistema.</summary>
    public static class UiServices
    {
        private const string Caption = "MasterKontact";

        /// <summary>ERROR_CANCELLED: l'utente ha rifiutato il prompt UAC.</summary>
        private const int ErrorCancelled = 1223;

        public static void ShowError(string message) =>
            MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);

        /// <summary>True solo con "Sì".</summary>
        public static bool Confirm(string message, Window owner) =>
            MessageBox.Show(owner, message, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;

        /// <summary>Il codice della lingua scelta; null se la finestra è chiusa senza scegliere.</summary>
        public static string? AskLanguage(Window owner)
        {
            var viewModel = new LanguageViewModel(Loc.CurrentCode);
            var window = new LanguageWindow(viewModel) { Owner = owner };
            return window.ShowDialog() == true ? viewModel.ChosenCode : null;
        }

        /// <summary>
        /// Rilancia questo programma con i diritti di amministratore e ne attende la fine.
        /// Restituisce il codice di uscita, o null se l'utente rifiuta il prompt UAC.
        /// Con <paramref name="inPlace"/> false avvia una copia temporanea, così la
        /// disinstallazione elevata può cancellare il file installato.
        /// </summary>
        public static int? RunElevated(IEnumerable<string> args, bool inPlace, SetupLog log)
        {
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            string? tempFolder = null;

            if (!inPlace)
            {
                tempFolder = Path.Combine(Path.GetTempPath(), "MasterKontact-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);
                string copy = Path.Combine(tempFolder, Path.GetFileName(exe));
                log.Info($"Copia del programma in {copy}");
                File.Copy(exe, copy);
                exe = copy;
            }

            try
            {
                var info = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = SetupCommandLine.Quote(args)
                };
                log.Info($"Avvio con i diritti di amministratore: {exe} {info.Arguments}");

                using var process = Process.Start(info)
                                    ?? throw new InvalidOperationException("Processo con i diritti di amministratore non avviato");
                process.WaitForExit();
                log.Info($"Processo con i diritti di amministratore terminato con codice {process.ExitCode}");
                return process.ExitCode;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                log.Info("Richiesta dei diritti di amministratore rifiutata dall'utente");
                return null;
            }
            finally
            {
                if (tempFolder != null)
                    DeleteTemp(tempFolder, log);
            }
        }

        /// <summary>La copia temporanea non serve più: se non si cancella resta solo nel log.</summary>
        private static void DeleteTemp(string folder, SetupLog log)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Warn($"Cartella temporanea {folder} non cancellata: {ex.Message}");
            }
        }

        /// <summary>Apre un file o una cartella con il programma associato.</summary>
        public static void Open(string path) =>
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

        /// <summary>Avvia un'applicazione installata, dalla sua cartella.</summary>
        public static void Launch(string exe) =>
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });

        /// <summary>
        /// Scelta di una cartella, partendo da <paramref name="initial"/> o dalla sua prima
        /// cartella esistente; null se annullata.
        /// </summary>
        public static string? PickFolder(Window? owner, string initial, string title)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                ShowNewFolderButton = true,
                SelectedPath = InstallPaths.NearestExistingFolder(initial) ?? string.Empty
            };

            var result = owner != null
                ? dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle))
                : dialog.ShowDialog();
            return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>Una finestra WPF come proprietaria di un dialogo WinForms.</summary>
        private sealed class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle) => Handle = handle;

            public IntPtr Handle { get; }
        }
    }
}
