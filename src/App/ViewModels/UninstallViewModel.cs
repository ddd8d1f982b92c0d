/*
 * Drives the standalone uninstall window. UninstallItem rows, one per installed component and
 * selected by default, feed an UninstallRequest that the engine runs on a worker thread, while
 * progress and running-app prompts are marshalled back to the UI thread. The outcome or error
 * fills the result fields and ExitCode, and IsDone then switches the window to its result state.
 * Changing language closes the window with ChosenLanguage set, so the caller can build a new view
 * model and pass this one as previous to keep the selections and the data choice.
 */
using System.Linq;
using SuiteSetup.App.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.ViewModels
{
    public sealed class UninstallItem : ViewModelBase
    {
        /// <summary>
        /// Rows start selected, so by default every installed component is removed.
        /// </summary>
        private bool _isSelected = true;

        public UninstallItem(SuiteProduct product, string version)
        {
            Product = product;
            Version = version;
        }

        public SuiteProduct Product { get; }
        public string Version { get; }
        public string Text => Product.DisplayName + " " + Version;
        public string AutomationId => "Remove_" + Product.Id;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    /// <summary>La disinstallazione, senza il wizard.</summary>
    public sealed class UninstallViewModel : ViewModelBase
    {
        private readonly SetupContext _ctx;
        private bool _removeData;
        private bool _isWorking;
        private bool _isDone;
        private double _progressValue;
        private string _progressText;
        private string _resultTitle;
        private string _resultMessage;
        private bool _resultIsSuccess;

        /// <summary>Con la finestra appena chiusa per cambiare lingua, di cui si conservano le scelte.</summary>
        public UninstallViewModel(SetupContext ctx, UninstallViewModel previous = null)
        {
            _ctx = ctx;
            var installed = ctx.Installed;
            // Items follow the order of SuiteProducts.Sorted, and each shows the version recorded
            // for that component in the installed suite.
            Items = SuiteProducts.Sorted(installed.Components.Select(c => c.Id))
                .Select(p => new UninstallItem(p, installed.Find(p.Id).Version))
                .ToList();

            // Selections from a previous window take precedence over the command-line list, even
            // when that previous list is empty. Matching is case-insensitive, and with neither
            // source every row stays selected.
            var carried = previous?.Items.Where(i => i.IsSelected).Select(i => i.Product.Id).ToList();
            var keep = carried ?? ctx.CommandLine.Components;
            if (keep != null)
                foreach (var item in Items)
                    item.IsSelected = keep.Contains(item.Product.Id, StringComparer.OrdinalIgnoreCase);
            // The remove-data flag follows the same precedence.
            _removeData = previous?.RemoveData ?? ctx.CommandLine.RemoveData;

            // Uninstall is enabled only while idle, not finished and with at least one row
            // selected.
            UninstallCommand = new RelayCommand(Uninstall, () => !IsWorking && !IsDone && Items.Any(i => i.IsSelected));
            CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty), () => !IsWorking);
            ChangeLanguageCommand = new RelayCommand(ChangeLanguage, () => IsChoosing);
        }

        /// <summary>Chiede la lingua e poi chiude: il chiamante riapre questa finestra nella nuova.</summary>
        private async void ChangeLanguage()
        {
            // Fuori dal gesto del mouse: il dialog si apre a comando concluso.
            await Task.Yield();

            // A null answer, from a missing handler or no choice, or the current language leaves
            // the window open. Otherwise the choice is stored before closing so the caller can
            // read it.
            var choice = AskLanguage?.Invoke();
            if (choice == null || choice == Loc.CurrentCode)
                return;
            ChosenLanguage = choice;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CloseRequested;

        /// <summary>Chiede la lingua all'utente.</summary>
        public Func<string> AskLanguage { get; set; }
        public string ChosenLanguage { get; private set; }

        public string LanguageText => Loc.F("common.language", Loc.Current.NativeName);
        public RelayCommand ChangeLanguageCommand { get; }

        public Func<IReadOnlyList<RunningApp>, RunningAppsChoice> AskRunningApps { get; set; }
        public Func<string, bool> Confirm { get; set; }

        /// <summary>
        /// Stays Cancelled unless Uninstall finishes, so closing the window beforehand reports a
        /// cancelled run.
        /// </summary>
        public SetupExitCode ExitCode { get; private set; } = SetupExitCode.Cancelled;
        public bool UninstallerPending { get; private set; }
        public InstallOutcome Outcome { get; private set; }

        public string WindowTitle => Loc.T("uninstall.windowTitle");
        public string Heading => Loc.T("uninstall.heading");
        public string LocationText => Loc.F(_ctx.Installed.Scope == InstallScope.AllUsers
            ? "uninstall.locationAllUsers" : "uninstall.location", _ctx.Installed.Version, _ctx.Installed.Directory);

        public IReadOnlyList<UninstallItem> Items { get; }

        public bool RemoveData
        {
            get => _removeData;
            set => SetProperty(ref _removeData, value);
        }

        public string DataNote => Loc.T(_ctx.Installed.Scope == InstallScope.AllUsers ? "uninstall.dataNoteAllUsers" : "uninstall.dataNote");

        public bool IsWorking
        {
            get => _isWorking;
            private set
            {
                if (SetProperty(ref _isWorking, value))
                    RefreshCommands();
            }
        }

        public bool IsDone
        {
            get => _isDone;
            private set
            {
                // Unlike the IsWorking setter, this one refreshes commands and the dependent texts
                // even when the value did not change.
                SetProperty(ref _isDone, value);
                RefreshCommands();
                OnPropertyChanged(nameof(CloseText));
                OnPropertyChanged(nameof(IsChoosing));
            }
        }

        /// <summary>
        /// The IsWorking setter does not announce this property, so Uninstall raises it by hand
        /// after starting work; the IsDone setter raises it itself.
        /// </summary>
        public bool IsChoosing => !IsDone && !IsWorking;
        public string CloseText => Loc.T(IsDone ? "uninstall.close" : "wizard.cancel");

        public double ProgressValue
        {
            get => _progressValue;
            private set => SetProperty(ref _progressValue, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        public string ResultTitle
        {
            get => _resultTitle;
            private set => SetProperty(ref _resultTitle, value);
        }

        public string ResultMessage
        {
            get => _resultMessage;
            private set => SetProperty(ref _resultMessage, value);
        }

        public bool ResultIsSuccess
        {
            get => _resultIsSuccess;
            private set => SetProperty(ref _resultIsSuccess, value);
        }

        public RelayCommand UninstallCommand { get; }
        public RelayCommand CloseCommand { get; }

        private async void Uninstall()
        {
            // Only an explicit refusal aborts. Without a Confirm handler, the data removal goes
            // ahead.
            if (RemoveData && Confirm?.Invoke(Loc.T("uninstall.confirmRemoveData")) == false)
                return;

            var selectedIds = Items.Where(i => i.IsSelected).Select(i => i.Product.Id).ToList();
            // When every row is selected, Components stays null instead of listing all ids.
            var request = new UninstallRequest
            {
                Components = selectedIds.Count == Items.Count ? null : selectedIds,
                RemoveData = RemoveData,
            };

            IsWorking = true;
            OnPropertyChanged(nameof(IsChoosing));
            // The Progress object is created here on the UI thread, so its callbacks run there. A
            // fraction of 0.25 shows as 25.
            var progress = new Progress<InstallProgress>(p =>
            {
                ProgressValue = p.Fraction * 100;
                ProgressText = p.Text;
            });
            // The engine calls this from the worker thread. Dispatcher.Invoke runs the dialog on
            // the UI thread and blocks the worker until it returns, and Cancel is used when no
            // handler is set.
            _ctx.Engine.OnRunningApps = apps => System.Windows.Application.Current.Dispatcher.Invoke(
                () => AskRunningApps?.Invoke(apps) ?? RunningAppsChoice.Cancel);

            try
            {
                // Task.Run keeps the UI thread free for progress updates and dialogs.
                var outcome = await Task.Run(() => _ctx.Engine.Uninstall(request, progress));
                Outcome = outcome;
                UninstallerPending = outcome.UninstallerPending;
                ResultIsSuccess = true;
                ResultTitle = Loc.T("uninstall.doneTitle");
                var built = Loc.F("uninstall.done", string.Join(", ", outcome.Removed.Select(p => p.DisplayName)));
                // When the elevated exit code would be UserDataLeftCode, only KeptDataFolders are
                // listed. Otherwise the user data folders are listed as well.
                var kept = ElevatedUninstall.ExitCode(_ctx.CommandLine.Elevated, outcome) == ElevatedUninstall.UserDataLeftCode
                    ? outcome.KeptDataFolders
                    : outcome.KeptDataFolders.Concat(outcome.KeptUserDataFolders).ToList();
                // Kept folders and warnings are each appended as a separate paragraph, and only
                // when present.
                if (kept.Count > 0)
                    built += "\n\n" + Loc.F("uninstall.dataKept", string.Join("\n", kept));
                if (outcome.Warnings.Count > 0)
                    built += "\n\n" + string.Join("\n", outcome.Warnings);
                ResultMessage = built;
                ExitCode = SetupExitCode.Success;
            }
            catch (SetupException ex)
            {
                ResultIsSuccess = false;
                ResultTitle = Loc.T("uninstall.failedTitle");
                ResultMessage = ex.UserMessage;
                ExitCode = ex.Code;
            }
            catch (Exception ex)
            {
                // Any exception other than SetupException is logged and reported with the generic
                // failure text and code.
                _ctx.Log.Error("Errore imprevisto durante la disinstallazione", ex);
                ResultIsSuccess = false;
                ResultTitle = Loc.T("uninstall.failedTitle");
                ResultMessage = Loc.F("err.installFailed", ex.Message);
                ExitCode = SetupExitCode.Failed;
            }
            finally
            {
                // IsWorking drops first. Setting IsDone then refreshes the commands and the close
                // text, which enables Close as the result view appears.
                IsWorking = false;
                IsDone = true;
            }
        }
    }
}
