/*
 * Drives a four-page installer wizard: choose components, set options, watch progress, see the
 * result. The constructor seeds the selection, scope, folder and shortcut flags from a previous
 * wizard instance, the command line, an existing installation or built-in defaults, then validates
 * the folder. Next moves from components to options and then starts the install. StartInstall
 * either runs the engine in this process on a worker thread with progress and cancellation, or
 * relaunches elevated and waits for an exit code. Both paths end in ShowSuccess or ShowFailure,
 * which fill the finish page, and ExitCode holds the outcome. The view supplies the AskLanguage,
 * AskRunningApps and Confirm callbacks and listens to CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SuiteSetup.App.Mvvm;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;
using SuiteSetup.Core.Packaging;

namespace SuiteSetup.App.ViewModels
{
    /// <summary>Guided installer: options, progress, result.</summary>
    public sealed class WizardViewModel : ViewModelBase
    {
        /// <summary>
        /// StepText shows (int)Page + 1 out of this count, so a page whose enum value is 1 reads as
        /// step 2 of 4.
        /// </summary>
        private const int PageCount = 4;
        private readonly SetupContext _ctx;

        //  navigation 
        private WizardPage _page;

        //  options 
        private bool _isAllUsers;
        private string _directory;
        /// <summary>
        /// Holds the normalized path when Validate accepted the folder, otherwise the raw text;
        /// BuildRequest sends this value, not _directory.
        /// </summary>
        private string _validatedDirectory;
        private string _directoryError;
        private string _spaceText;
        private string _componentsError;
        private bool _startMenuShortcuts;
        private bool _desktopShortcuts;

        //  progress 
        private double _progressValue;
        private string _progressText;
        private bool _isIndeterminate;
        private bool _canCancelInstall;
        private bool _isInstalling;
        /// <summary>
        /// Cap on the Details history; ProgressText drops the oldest lines beyond it.
        /// </summary>
        private const int MaxDetails = 200;
        /// <summary>
        /// Created anew for each in-process install; Cancel signals it while the Progress page is
        /// shown.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Lets AskOnUiThread answer Close only once when it cannot ask the user; later calls
        /// answer Cancel, so a silent install does not keep closing apps forever.
        /// </summary>
        private bool _closedOnce;

        //  result 
        private string _resultTitle;
        private string _resultMessage;
        private bool _resultIsSuccess;
        private string _warningsText = string.Empty;
        private bool _cliNoteVisible;
        private string _cliNoteText;
        private bool _npcapNoteVisible;
        private string _npcapNoteText;

        public WizardViewModel(SetupContext ctx, bool passive, WizardViewModel previous = null)
        {
            _ctx = ctx;
            IsPassive = passive;

            InstalledSuite installed = ctx.Installed;
            SetupCommandLine cmd = ctx.CommandLine;

            PackReader pack = ctx.Package.Pack;
            // Preselection order: the checked items of a previous wizard, then the command-line
            // component list, then the installed components with their companions, then every
            // product. Each ?? falls through only on null.
            IReadOnlyList<string> preselected = previous != null
                ? previous.Components.Where(c => c.IsSelected).Select(c => c.Product.Id).ToList()
                : cmd.Components
                  ?? (installed != null
                      ? SuiteProducts.WithCompanions(installed.Components.Select(c => c.Id), ctx.Engine.InPack)
                      : null)
                  ?? SuiteProducts.All.Select(p => p.Id).ToList();

            // Only products present in the pack get an item; each one carries its pack entry,
            // size, installed record, initial check state and OnSelectionChanged, so ticking a box
            // revalidates space.
            Components = SuiteProducts.All
                .Where(ctx.Engine.InPack)
                .Select(p => new ComponentItem(
                    p,
                    pack.Find(p.Id, p.RelativeExePath),
                    ctx.Engine.PackLength(p),
                    installed?.Find(p.Id),
                    preselected.Contains(p.Id, StringComparer.OrdinalIgnoreCase),
                    OnSelectionChanged))
                .ToList();

            // An existing installation fixes the scope; otherwise the command-line scope is used,
            // defaulting to current user.
            _isAllUsers = (installed != null ? installed.Scope : cmd.Scope ?? InstallScope.CurrentUser)
                == InstallScope.AllUsers;

            string cmdDir = null;
            // A command-line folder is kept only if Validate reports no error, and then in its
            // normalized form.
            if (cmd.Directory != null
                && InstallPaths.Validate(cmd.Directory, out string normalized) == null)
            {
                cmdDir = normalized;
            }

            // Passive runs let the command-line folder override the installed one; interactive
            // runs prefer the installed folder. Example: installed in D:\A with a command-line
            // folder E:\B gives E:\B when passive and D:\A otherwise. With neither, the default
            // folder for the scope is used.
            _directory = (passive ? cmdDir : null)
                ?? installed?.Directory ?? cmdDir ?? ctx.Env.DefaultDirectory(Scope);
            // --no-start-menu always turns Start menu shortcuts off; otherwise the installed
            // setting is kept, defaulting to on. Desktop shortcuts are on if either the flag or
            // the installed setting asks for them.
            _startMenuShortcuts = !cmd.NoStartMenu && (installed?.StartMenuShortcuts ?? true);
            _desktopShortcuts = cmd.DesktopShortcuts || (installed?.DesktopShortcuts ?? false);

            // Each command's can-execute depends on Page, DirectoryError or CanCancelInstall;
            // their setters call RefreshCommands so the buttons update.
            BackCommand = new RelayCommand(() => Page = WizardPage.Components, () => Page == WizardPage.Options);
            NextCommand = new RelayCommand(Next, () => Page == WizardPage.Components
                                                       || (Page == WizardPage.Options && DirectoryError == null));
            CancelCommand = new RelayCommand(Cancel, () => Page == WizardPage.Components
                                                           || Page == WizardPage.Options
                                                           || (Page == WizardPage.Progress && CanCancelInstall));
            FinishCommand = new RelayCommand(Finish, () => Page == WizardPage.Finish);
            BrowseCommand = new RelayCommand(Browse, () => !IsMaintenance);
            OpenLogCommand = new RelayCommand(() => UiServices.Open(_ctx.Log.Path));
            ChangeLanguageCommand = new RelayCommand(ChangeLanguage, () => LanguageVisible);

            // Validating here fills SpaceText and DirectoryError before the Options page is first
            // shown.
            ValidateDirectory();
        }

        /// <summary>Ask the UI to close the window.</summary>
        public event EventHandler CloseRequested;

        /// <summary>Asked by the wizard view with a picker; returns a language code or null.</summary>
        public Func<string> AskLanguage { get; set; }

        public string ChosenLanguage { get; private set; }

        public string LanguageText => Loc.F("common.language", Loc.Current.NativeName);

        /// <summary>
        /// The language picker is offered only on the first page of an interactive run.
        /// </summary>
        public bool LanguageVisible => Page == WizardPage.Components && !IsPassive;

        public RelayCommand ChangeLanguageCommand { get; }

        /// <summary>Asked by the UI when running MasterKontact apps block the install.</summary>
        public Func<IReadOnlyList<RunningApp>, RunningAppsChoice> AskRunningApps { get; set; }

        /// <summary>Asked by the UI: returns true when the user confirms.</summary>
        public Func<string, bool> Confirm { get; set; }

        public bool IsPassive { get; }

        /// <summary>
        /// Starts as Cancelled, so closing before any install reports a cancel.
        /// </summary>
        public SetupExitCode ExitCode { get; private set; } = SetupExitCode.Cancelled;

        //  presentation 

        public bool IsMaintenance => _ctx.Installed != null;

        public string WindowTitle => Loc.F("wizard.title", _ctx.Package.Pack.SuiteVersion);

        public WizardPage Page
        {
            get => _page;
            private set
            {
                // Raises every page-dependent property only on a real change. Entering Options
                // revalidates because the selection, and therefore the space needed, may have
                // changed.
                if (SetProperty(ref _page, value))
                {
                    RefreshCommands();
                    OnPropertyChanged(nameof(PageTitle));
                    OnPropertyChanged(nameof(PageHint));
                    OnPropertyChanged(nameof(StepText));
                    OnPropertyChanged(nameof(BackVisible));
                    OnPropertyChanged(nameof(NextVisible));
                    OnPropertyChanged(nameof(NextText));
                    OnPropertyChanged(nameof(CancelVisible));
                    OnPropertyChanged(nameof(FinishVisible));
                    OnPropertyChanged(nameof(LanguageVisible));
                    if (value == WizardPage.Options) ValidateDirectory();
                }
            }
        }

        /// <summary>
        /// The fallback arm covers the finish page, whose title comes from ResultTitle.
        /// </summary>
        public string PageTitle => Page switch
        {
            WizardPage.Components => Loc.T(IsMaintenance ? "page.components.titleMaintenance" : "page.components.title"),
            WizardPage.Options => Loc.T("page.options.title"),
            WizardPage.Progress => Loc.T("page.progress.title"),
            _ => ResultTitle
        };

        public string PageHint => Page switch
        {
            WizardPage.Components => IsMaintenance
                ? Loc.F("page.components.hintMaintenance", _ctx.Installed.Version, _ctx.Installed.Directory)
                : Loc.T("page.components.hint"),
            WizardPage.Options => Loc.T(IsMaintenance ? "page.options.hintMaintenance" : "page.options.hint"),
            WizardPage.Progress => Loc.T("page.progress.hint"),
            _ => string.Empty
        };

        public string StepText => Loc.F("wizard.step", (int)Page + 1, PageCount);

        public bool BackVisible => Page == WizardPage.Options && !IsPassive;
        public bool NextVisible => (Page == WizardPage.Components || Page == WizardPage.Options) && !IsPassive;
        public string NextText => Page == WizardPage.Options
            ? Loc.T(IsMaintenance ? "wizard.apply" : "wizard.install")
            : Loc.T("wizard.next");
        public bool CancelVisible => Page != WizardPage.Finish && !IsPassive;
        public bool FinishVisible => Page == WizardPage.Finish && !IsPassive;

        public RelayCommand BackCommand { get; }
        public RelayCommand NextCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand FinishCommand { get; }
        public RelayCommand BrowseCommand { get; }
        public RelayCommand OpenLogCommand { get; }

        //  components 

        public IReadOnlyList<ComponentItem> Components { get; }

        /// <summary>
        /// Set by Next when nothing is selected; cleared by Next or by OnSelectionChanged once
        /// something is ticked.
        /// </summary>
        public string ComponentsError
        {
            get => _componentsError;
            private set
            {
                if (SetProperty(ref _componentsError, value)) OnPropertyChanged(nameof(HasComponentsError));
            }
        }

        public bool HasComponentsError => ComponentsError != null;

        //  options 

        public InstallScope Scope => _isAllUsers ? InstallScope.AllUsers : InstallScope.CurrentUser;

        public bool IsCurrentUser
        {
            get => !_isAllUsers;
            // Radio-button style: only a true value acts, because the other option's true setter
            // performs the switch.
            set { if (value) ChangeScope(false); }
        }

        public bool IsAllUsers
        {
            get => _isAllUsers;
            set { if (value) ChangeScope(true); }
        }

        public bool IsLocked => IsMaintenance;
        public bool CanEditOptions => !IsMaintenance;
        /// <summary>
        /// Shown only for all-users scope when the environment says that scope needs elevation.
        /// </summary>
        public bool ElevationNoteVisible => _isAllUsers && _ctx.Env.NeedsElevation(InstallScope.AllUsers);
        public string DataNote => Loc.T(_isAllUsers ? "options.dataNote.allUsers" : "options.dataNote.currentUser");

        public string Directory
        {
            get => _directory;
            // Every edit revalidates, so DirectoryError and SpaceText follow the typed text.
            set { if (SetProperty(ref _directory, value)) ValidateDirectory(); }
        }

        public string DirectoryError
        {
            get => _directoryError;
            private set
            {
                // NextCommand is enabled only when this is null, so a change refreshes the
                // commands.
                if (SetProperty(ref _directoryError, value))
                {
                    RefreshCommands();
                    OnPropertyChanged(nameof(HasDirectoryError));
                }
            }
        }

        public bool HasDirectoryError => DirectoryError != null;

        public string SpaceText
        {
            get => _spaceText;
            private set => SetProperty(ref _spaceText, value);
        }

        public bool StartMenuShortcuts
        {
            get => _startMenuShortcuts;
            set => SetProperty(ref _startMenuShortcuts, value);
        }

        public bool DesktopShortcuts
        {
            get => _desktopShortcuts;
            set => SetProperty(ref _desktopShortcuts, value);
        }

        //  progress 

        public double ProgressValue
        {
            get => _progressValue;
            private set => SetProperty(ref _progressValue, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set
            {
                // Empty text is not recorded, and text equal to the current value is not added
                // again, since the history grows only when SetProperty reports a change.
                if (SetProperty(ref _progressText, value) && value.Length > 0)
                {
                    // Keep a scrollable history of the steps.
                    Details.Add(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
                                + "  " + value);
                    while (Details.Count > MaxDetails) Details.RemoveAt(0);
                }
            }
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            private set => SetProperty(ref _isIndeterminate, value);
        }

        public bool CanCancelInstall
        {
            get => _canCancelInstall;
            // CancelCommand on the Progress page depends on this flag.
            private set { if (SetProperty(ref _canCancelInstall, value)) RefreshCommands(); }
        }

        public bool IsInstalling
        {
            get => _isInstalling;
            // Command states are refreshed when the install starts and ends.
            private set { if (SetProperty(ref _isInstalling, value)) RefreshCommands(); }
        }

        public ObservableCollection<string> Details { get; } = new ObservableCollection<string>();

        //  result 

        public string ResultTitle
        {
            get => _resultTitle;
            // Raises PageTitle too, because the finish page shows ResultTitle as its title.
            private set { SetProperty(ref _resultTitle, value); OnPropertyChanged(nameof(PageTitle)); }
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

        public string WarningsText
        {
            get => _warningsText;
            private set { SetProperty(ref _warningsText, value); OnPropertyChanged(nameof(HasWarnings)); }
        }

        public bool HasWarnings => WarningsText.Length > 0;

        public ObservableCollection<LaunchItem> LaunchItems { get; } = new ObservableCollection<LaunchItem>();
        /// <summary>
        /// Computed from the collection; StartInstall raises it by hand once the finish page is
        /// filled.
        /// </summary>
        public bool HasLaunchItems => LaunchItems.Count > 0;

        public bool CliNoteVisible
        {
            get => _cliNoteVisible;
            private set => SetProperty(ref _cliNoteVisible, value);
        }

        public string CliNoteText
        {
            get => _cliNoteText;
            private set => SetProperty(ref _cliNoteText, value);
        }

        public bool NpcapNoteVisible
        {
            get => _npcapNoteVisible;
            private set => SetProperty(ref _npcapNoteVisible, value);
        }

        public string NpcapNoteText
        {
            get => _npcapNoteText;
            private set => SetProperty(ref _npcapNoteText, value);
        }

        public string LogPath => _ctx.Log.Path;
        public bool HasLogPath => LogPath.Length > 0;

        /// <summary>
        /// Skips the Components and Options pages and installs with the values the constructor
        /// chose.
        /// </summary>
        public void StartPassive()
        {
            if (IsPassive) StartInstall();
        }

        /// <summary>
        /// During an install the window never closes; if cancelling is still allowed, this starts
        /// Cancel, which asks for confirmation. On the two input pages of an interactive run, only
        /// an explicit false from Confirm keeps the window open; a missing callback counts as yes.
        /// The finish page and passive runs close freely.
        /// </summary>
        public bool CanClose()
        {
            if (IsInstalling)
            {
                if (CanCancelInstall) Cancel();
                return false;
            }

            if ((Page == WizardPage.Components || Page == WizardPage.Options) && !IsPassive)
            {
                if (Confirm?.Invoke(Loc.T("wizard.confirmExit")) == false) return false;
                ExitCode = SetupExitCode.Cancelled;
            }

            return true;
        }

        /// <summary>
        /// From Components, at least one selection is needed to move on; from Options, the install
        /// starts.
        /// </summary>
        private void Next()
        {
            if (Page == WizardPage.Components)
            {
                if (!Components.Any(c => c.IsSelected))
                {
                    ComponentsError = Loc.T(IsMaintenance
                        ? "components.err.noneMaintenance" : "components.err.none");
                    return;
                }

                ComponentsError = null;
                Page = WizardPage.Options;
                return;
            }

            if (Page == WizardPage.Options)
            {
                // Re-checks the folder just before installing, so the request uses the disk as it
                // is now and not as it was at the last edit.
                ValidateDirectory();
                if (DirectoryError == null) StartInstall();
            }
        }

        private void Cancel()
        {
            if (Page == WizardPage.Progress)
            {
                // A missing Confirm counts as yes. Cancellation goes through the token and
                // disables the button; the result arrives when the engine stops.
                if (CanCancelInstall && Confirm?.Invoke(Loc.T("wizard.confirmCancelInstall")) != false)
                {
                    _cancellation?.Cancel();
                    ProgressText = Loc.T("progress.cancelling");
                    CanCancelInstall = false;
                }

                return;
            }

            // Before any install, leaving asks for confirmation, logs the cancel and asks the view
            // to close.
            if (Confirm?.Invoke(Loc.T("wizard.confirmExit")) == false) return;

            ExitCode = SetupExitCode.Cancelled;
            _ctx.Log.Info("Installazione annullata dall'utente prima di iniziare");
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void ChangeLanguage()
        {
            // Let the menu pop fully close before showing the picker.
            await System.Threading.Tasks.Task.Yield();

            string code = AskLanguage?.Invoke();
            // No choice, or the current language, leaves the wizard untouched; otherwise
            // ChosenLanguage is recorded before the close request.
            if (code == null || code == Loc.CurrentCode) return;
            ChosenLanguage = code;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Launches each ticked program, then asks the view to close.
        /// </summary>
        private void Finish()
        {
            foreach (LaunchItem item in LaunchItems.Where(i => i.IsChecked))
            {
                _ctx.Log.Info("Avvio di " + item.Exe);
                UiServices.Launch(item.Exe);
            }

            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Browse()
        {
            string folder = UiServices.PickFolder(Application.Current?.MainWindow, Directory,
                Loc.T("options.browseTitle"));
            if (folder != null)
            {
                // Appends the fixed product folder name unless the chosen folder already ends with
                // it, ignoring case. TrimEnd handles a trailing backslash, so a pick of C:\Apps
                // gives C:\Apps plus that folder name.
                Directory = string.Equals(Path.GetFileName(folder.TrimEnd('\\')),
                    "MasterKontact", StringComparison.OrdinalIgnoreCase)
                    ? folder
                    : Path.Combine(folder, "MasterKontact");
            }
        }

        private void ChangeScope(bool allUsers)
        {
            // Scope is locked during maintenance, and picking the current scope again does
            // nothing.
            if (IsMaintenance || _isAllUsers == allUsers) return;

            // Read before flipping _isAllUsers, because Scope is derived from it.
            string previousDefault = _ctx.Env.DefaultDirectory(Scope);
            _isAllUsers = allUsers;

            // Keep a folder the user typed; only switch the scope-derived default.
            if (InstallPaths.SamePath(_directory, previousDefault))
            {
                // Writes the field and raises the change itself; the ValidateDirectory call below
                // replaces the setter's validation.
                _directory = _ctx.Env.DefaultDirectory(Scope);
                OnPropertyChanged(nameof(Directory));
            }

            OnPropertyChanged(nameof(IsCurrentUser));
            OnPropertyChanged(nameof(IsAllUsers));
            OnPropertyChanged(nameof(ElevationNoteVisible));
            OnPropertyChanged(nameof(DataNote));
            ValidateDirectory();
        }

        private void OnSelectionChanged()
        {
            // Required space depends on the selection, so the folder is revalidated on every tick.
            if (Components.Any(c => c.IsSelected)) ComponentsError = null;
            ValidateDirectory();
        }

        private void ValidateDirectory()
        {
            // Validate checks the path itself. At most one of the following folder checks runs,
            // chosen by scope and maintenance, and only when the path is valid.
            string error = InstallPaths.Validate(_directory, out string normalized);

            string ownershipError = null;
            // A fresh install is refused in a folder that already holds an Uninstall.exe.
            if (error == null && !IsMaintenance
                && File.Exists(Path.Combine(normalized, "Uninstall.exe")))
            {
                ownershipError = Loc.F("err.foreignUninstaller", normalized);
            }
            else if (error == null && !_isAllUsers && !InstallPaths.CanWrite(normalized))
            {
                ownershipError = Loc.F("path.err.notWritableUser", normalized);
            }
            else if (error == null && !_isAllUsers)
            {
                string userError = _ctx.Engine.UserFolderError(
                    normalized, IsMaintenance);
                if (userError != null)
                {
                    ownershipError = Loc.F(userError, normalized);
                }
            }
            else if (error == null && _isAllUsers)
            {
                string adminMsg = FolderSecurity.CheckForAllUsers(
                    normalized, IsMaintenance, _ctx.Env.TrustedFolderUser);
                if (adminMsg != null)
                {
                    ownershipError = Loc.F(adminMsg, normalized);
                }
            }

            IReadOnlyList<SuiteProduct> selection = Components
                .Where(c => c.IsSelected).Select(c => c.Product).ToList();
            long required = _ctx.Engine.RequiredBytes(selection);
            // Free space is queried only for a valid path; otherwise the text shows "?".
            long? free = error == null ? _ctx.Env.FreeSpace(normalized) : null;

            SpaceText = Loc.F("options.space", Loc.FormatSize(required),
                free.HasValue ? Loc.FormatSize(free.Value) : "?");

            // Requires a 16 MiB margin (16L << 20 bytes): with 200 MiB required, at least 216 MiB
            // must be free. This check only runs when no earlier folder error exists and free
            // space is known.
            if (ownershipError == null && free.HasValue && free.Value < required + (16L << 20))
                ownershipError = Loc.F("err.noSpace", Loc.FormatSize(required), Loc.FormatSize(free.Value), normalized);
            _validatedDirectory = error == null ? normalized : _directory;
            // A folder-check or space error takes precedence; a path error is formatted with the
            // raw text as typed.
            DirectoryError = ownershipError ?? (error != null ? Loc.F(error, _directory) : null);
        }

        /// <summary>
        /// Snapshot of the choices; the language sent is the one currently shown.
        /// </summary>
        private InstallRequest BuildRequest()
        {
            return new InstallRequest
            {
                Scope = Scope,
                Directory = _validatedDirectory,
                Components = Components.Where(c => c.IsSelected).Select(c => c.Product.Id).ToList(),
                StartMenuShortcuts = StartMenuShortcuts,
                DesktopShortcuts = DesktopShortcuts,
                Language = Loc.CurrentCode
            };
        }

        /// <summary>
        /// async void, started from Next or StartPassive. The request is built before the page
        /// changes. The elevated path is taken when the environment says the chosen scope needs it.
        /// </summary>
        private async void StartInstall()
        {
            InstallRequest request = BuildRequest();
            Page = WizardPage.Progress;
            IsInstalling = true;
            ProgressValue = 0;

            if (_ctx.Env.NeedsElevation(request.Scope))
            {
                await InstallElevatedAsync(request);
            }
            else
            {
                await InstallHereAsync(request);
            }

            IsInstalling = false;
            CanCancelInstall = false;
            // The finish page is shown whatever the outcome; passive runs then close on their own.
            Page = WizardPage.Finish;
            OnPropertyChanged(nameof(HasLaunchItems));
            if (IsPassive) CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private async System.Threading.Tasks.Task InstallHereAsync(InstallRequest request)
        {
            // A fresh token source for each run; the button is enabled until progress passes 92%.
            _cancellation = new CancellationTokenSource();
            CanCancelInstall = true;
            // Progress<T> created on the UI thread posts reports back to that thread. Fraction is
            // scaled to percent, so 0.5 shows 50, and from 0.92 onwards cancelling is no longer
            // offered.
            var progress = new Progress<InstallProgress>(p =>
            {
                ProgressValue = p.Fraction * 100;
                ProgressText = p.Text;
                if (p.Fraction >= 0.92) CanCancelInstall = false;
            });

            // The engine calls this from its worker thread, so AskOnUiThread takes the question to
            // the dispatcher.
            _ctx.Engine.OnRunningApps = apps => AskOnUiThread(apps);

            try
            {
                // Task.Run keeps the UI thread free while the engine works.
                InstallOutcome outcome = await System.Threading.Tasks.Task.Run(
                    () => _ctx.Engine.Install(request, progress, _cancellation.Token));

                ShowSuccess(request, outcome.Removed, outcome.Warnings);
                ExitCode = SetupExitCode.Success;
            }
            catch (OperationCanceledException)
            {
                ShowFailure(Loc.T("finish.cancelledTitle"), Loc.T("finish.cancelled"));
                ExitCode = SetupExitCode.Cancelled;
            }
            catch (SetupException ex)
            {
                ShowFailure(Loc.T("finish.failedTitle"), ex.UserMessage);
                ExitCode = ex.Code;
            }
            catch (Exception ex)
            {
                // Any other error is logged with its exception and reported as Failed.
                _ctx.Log.Error("Errore imprevisto durante l'installazione", ex);
                ShowFailure(Loc.T("finish.failedTitle"), Loc.F("err.installFailed", ex.Message));
                ExitCode = SetupExitCode.Failed;
            }
        }

        /// <summary>
        /// The elevated child cannot ask the user, so running programs are handled here first, for
        /// both the selected and the already installed products.
        /// </summary>
        private async System.Threading.Tasks.Task InstallElevatedAsync(InstallRequest request)
        {
            IReadOnlyList<SuiteProduct> selection = SuiteProducts.Sorted(request.Components);
            IReadOnlyList<SuiteProduct> existing = _ctx.Installed != null
                ? SuiteProducts.Sorted(_ctx.Installed.Components.Select(c => c.Id))
                : Array.Empty<SuiteProduct>();

            // Distinct drops products that appear in both lists; each target pairs a full exe path
            // under the target folder with the product's display name.
            var targets = selection.Concat(existing).Distinct()
                .SelectMany(p => p.RelativePaths.Select(r =>
                    (Exe: Path.Combine(request.Directory, r), App: p.DisplayName)))
                .ToList();
            while (true)
            {
                // Loops until nothing is running or the user cancels; a choice that is neither
                // Cancel nor Close simply checks again. A missing AskRunningApps counts as Cancel.
                IReadOnlyList<RunningApp> running = RunningApps.Find(targets);
                if (running.Count == 0) break;

                RunningAppsChoice choice = AskRunningApps?.Invoke(running) ?? RunningAppsChoice.Cancel;
                if (choice == RunningAppsChoice.Cancel)
                {
                    ShowFailure(Loc.T("finish.cancelledTitle"), Loc.T("finish.cancelled"));
                    ExitCode = SetupExitCode.Cancelled;
                    return;
                }
                if (choice == RunningAppsChoice.Close)
                {
                    // Closing runs off the UI thread and waits up to 15 seconds; the loop then
                    // checks again.
                    await System.Threading.Tasks.Task.Run(() =>
                        RunningApps.Close(running, TimeSpan.FromSeconds(15), _ctx.Log));
                }
            }

            // The child reports no progress, so the bar runs indeterminate.
            IsIndeterminate = true;
            ProgressText = Loc.T("progress.elevated");

            // The arguments mirror the request; --all-users is always passed, and --close-apps
            // lets the child close whatever was started after this check.
            var args = new List<string>
            {
                "--quiet",
                "--elevated",
                "--close-apps",
                "--all-users",
                "--dir", request.Directory,
                "--components", string.Join(",", request.Components)
            };
            if (request.DesktopShortcuts) args.Add("--desktop-shortcuts");
            if (!request.StartMenuShortcuts) args.Add("--no-start-menu");
            args.AddRange(_ctx.ForwardedArgs());

            _ctx.Log.Info("Riavvio con i diritti di amministratore: " + SetupCommandLine.Quote(args));
            // The elevated part writes its own log under the Windows Logs folder; its path is
            // logged here for reference.
            _ctx.Log.Info("Il log della parte con i diritti di amministratore è in " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "MasterKontact-Setup.log"));

            int? code;
            try
            {
                // A null code means elevation was refused; a launch error becomes the Failed code.
                code = await System.Threading.Tasks.Task.Run(() => UiServices.RunElevated(args, true, _ctx.Log));
            }
            catch (Exception ex)
            {
                _ctx.Log.Error("Riavvio con i diritti di amministratore non riuscito", ex);
                code = (int)SetupExitCode.Failed;
            }

            IsIndeterminate = false;

            if (code == null)
            {
                _ctx.Log.Info("Diritti di amministratore rifiutati");
                ShowFailure(Loc.T("finish.cancelledTitle"), Loc.T("err.elevationRefused"));
                ExitCode = SetupExitCode.Cancelled;
                return;
            }

            // Any code outside SetupExitCode counts as Failed.
            ExitCode = Enum.IsDefined(typeof(SetupExitCode), code.Value)
                ? (SetupExitCode)code.Value
                : SetupExitCode.Failed;

            _ctx.Log.Info($"Installazione con i diritti di amministratore terminata con codice {code}");

            if (ExitCode == SetupExitCode.Success)
            {
                ProgressValue = 100;
                // The child reports no details, so removed products are derived: installed
                // components missing from the request. Warnings stay empty.
                IReadOnlyList<SuiteProduct> removed = _ctx.Installed != null
                    ? SuiteProducts.Sorted(_ctx.Installed.Components.Select(c => c.Id))
                        .Where(p => !request.Components.Contains(p.Id)).ToList()
                    : Array.Empty<SuiteProduct>();
                ShowSuccess(request, removed, Array.Empty<string>());
            }
            else
            {
                // Shows the raw code alongside the localized name of the exit code.
                ShowFailure(Loc.T("finish.failedTitle"), Loc.F("err.elevatedFailed", code.Value, Loc.T("exit." + ExitCode)));
            }
        }

        /// <summary>
        /// Runs on the engine's worker thread. dispatcher.Invoke blocks that thread until the user
        /// answers.
        /// </summary>
        private RunningAppsChoice AskOnUiThread(IReadOnlyList<RunningApp> apps)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || AskRunningApps == null || IsPassive)
            {
                // Silent installs cannot ask: honour --close-apps, else fail safely.
                if (_ctx.CommandLine.CloseApps && !_closedOnce)
                {
                    _closedOnce = true;
                    return RunningAppsChoice.Close;
                }
                return RunningAppsChoice.Cancel;
            }

            return dispatcher.Invoke(() => AskRunningApps(apps));
        }

        /// <summary>
        /// Fills the finish page; the base message depends on whether Start menu shortcuts were
        /// made.
        /// </summary>
        private void ShowSuccess(InstallRequest request, IReadOnlyList<SuiteProduct> removed,
            IReadOnlyList<string> warnings)
        {
            ResultIsSuccess = true;
            ResultTitle = Loc.T(IsMaintenance ? "finish.successTitleMaintenance" : "finish.successTitle");

            string message = Loc.F(request.StartMenuShortcuts ? "finish.success" : "finish.successNoStartMenu",
                request.Directory, "MasterKontact");
            if (removed.Count > 0)
            {
                message += "\n\n" + Loc.F("finish.removed",
                    string.Join(", ", removed.Select(p => p.DisplayName)));
            }

            ResultMessage = message;
            WarningsText = string.Join("\n", warnings);

            LaunchItems.Clear();
            // Offers one launch item per installed product, at the folder, product subfolder and
            // exe name.
            foreach (SuiteProduct product in SuiteProducts.Sorted(request.Components))
            {
                LaunchItems.Add(new LaunchItem(product,
                    Path.Combine(request.Directory, product.FolderName, product.ExeName)));
            }

            // Lists the extra file names, without extensions, of products that add their folder to
            // PATH; the note shows only if that list is not empty.
            var cli = SuiteProducts.Sorted(request.Components)
                .Where(p => p.AddFolderToPath)
                .SelectMany(p => p.ExtraFiles.Select(Path.GetFileNameWithoutExtension))
                .ToList();
            CliNoteText = Loc.F("finish.cliNote", string.Join(", ", cli));
            CliNoteVisible = cli.Count > 0;

            // Names the products that use Npcap; NpcapNoteVisible is set only when there is at
            // least one.
            var npcap = SuiteProducts.Sorted(request.Components)
                .Where(p => p.UsesNpcap)
                .Select(p => p.DisplayName)
                .ToList();
            NpcapNoteText = Loc.F("finish.npcapNote", string.Join(", ", npcap));
            NpcapNoteVisible = npcap.Count > 0;
        }

        /// <summary>
        /// Clears every success-only element so a failure never shows launch items or notes.
        /// </summary>
        private void ShowFailure(string title, string message)
        {
            ResultIsSuccess = false;
            ResultTitle = title;
            ResultMessage = message + "\n\n" + Loc.T("finish.nothingChanged");
            WarningsText = string.Empty;
            LaunchItems.Clear();
            CliNoteVisible = false;
            NpcapNoteVisible = false;
        }
    }
}
