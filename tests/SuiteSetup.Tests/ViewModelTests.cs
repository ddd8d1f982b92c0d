/*
 * Drives WizardViewModel and UninstallViewModel through a SetupContext built from command-line
 * arguments, like the App does, on a 2.0 pack with bacnet, snmp and dalriria. Context parses the
 * test environment's options plus the payload and target folder. A new context is built after each
 * action to read back the installed state from disk and registry. Install and uninstall run in the
 * background, so tests wait with Until before asserting. Select sets which component rows are
 * ticked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SuiteSetup.App.ViewModels;
using SuiteSetup.Core.Install;
using Xunit;

namespace SuiteSetup.Tests
{
    /// <summary>I ViewModel come li unisce App: un SetupContext su un ambiente di prova.</summary>
    public sealed class ViewModelTests : IDisposable
    {
        private readonly TestSetup _t = new();
        private readonly string _pack;

        public ViewModelTests() => _pack = _t.MakePack("2.0", ["bacnet:2.0", "snmp:1.0", "dalriria:2.0"]);

        public void Dispose() => _t.Dispose();

        private SetupContext Context(params string[] args)
        {
            // The test environment options come first, then payload and folder, then the test's
            // own arguments such as --passive.
            var cmd = SetupCommandLine.Parse(_t.TestArgs.Concat(["--payload", _pack, "--dir", _t.Dir]).Concat(args).ToArray());
            // The package is opened through _t.Open so TestSetup closes it in Dispose.
            return new SetupContext(cmd, _t.Log, cmd.CreateEnvironment(), _t.Open(_pack));
        }

        private static void Until(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds in all.
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            // Checks once more so that a timeout fails the test instead of passing silently.
            Assert.True(condition());
        }

        private static void Select(WizardViewModel wizard, params string[] ids)
        {
            foreach (var item in wizard.Components)
                item.IsSelected = ids.Contains(item.Product.Id);
        }

        [Fact]
        public void WizardInstallsInteractively()
        {
            var wizard = new WizardViewModel(Context(), false);
            Select(wizard);
            // With no component selected, Next stays on Components and raises the error flag.
            wizard.NextCommand.Execute(null);
            Assert.True(wizard.HasComponentsError);
            Assert.Equal(WizardPage.Components, wizard.Page);

            Select(wizard, "bacnet", "dalriria");
            wizard.NextCommand.Execute(null);
            // From Components, Next goes to Options, shown as step 2 of 4; the next Next starts
            // the install.
            Assert.Equal((WizardPage.Options, "Step 2 of 4"), (wizard.Page, wizard.StepText));
            wizard.NextCommand.Execute(null);
            Until(() => wizard.Page == WizardPage.Finish);

            // ResultMessage is the failure text, so a failed install shows why.
            Assert.True(wizard.ResultIsSuccess, wizard.ResultMessage);
            Assert.Equal(SetupExitCode.Success, wizard.ExitCode);
            Assert.True(File.Exists(_t.ProductFile("dalriria")));
            Assert.Equal(["bacnet", "dalriria"], Context().Installed.Components.Select(c => c.Id));
            Assert.Equal(["Launch_bacnet", "Launch_dalriria"], wizard.LaunchItems.Select(i => i.AutomationId));
            Assert.True(wizard.CliNoteVisible);
        }

        [Fact]
        public void PassiveWizardInstallsTheDefaultsAndCloses()
        {
            // true is passed for passive runs, together with --passive on the command line.
            var wizard = new WizardViewModel(Context("--passive"), true);
            var closed = false;
            wizard.CloseRequested += (_, _) => closed = true;

            // No rows are ticked by the test; the passive run installs all three products and then
            // raises CloseRequested.
            wizard.StartPassive();
            Until(() => closed);

            Assert.Equal(SetupExitCode.Success, wizard.ExitCode);
            Assert.Equal(["bacnet", "snmp", "dalriria"], Context().Installed.Components.Select(c => c.Id));
        }

        [Fact]
        public void MaintenanceWizardPreselectsAndRemoves()
        {
            // A 1.0 install of bacnet and snmp from a separate pack, so the 2.0 context opens in
            // maintenance mode with both rows preselected.
            _t.Engine(_t.MakePack("1.0", ["bacnet:1.0", "snmp:1.0"])).Install(_t.Request(InstallScope.CurrentUser, "bacnet", "snmp"));
            var wizard = new WizardViewModel(Context(), false);

            Assert.True(wizard.IsMaintenance);
            Assert.Equal(["bacnet", "snmp"], wizard.Components.Where(c => c.IsSelected).Select(c => c.Product.Id));
            var snmp = wizard.Components.Single(c => c.Product.Id == "snmp");
            Assert.Equal("Will be updated from 1.0 to 2.0", wizard.Components[0].StatusText);
            // Unticking an installed product turns its row into a removal warning that names the
            // installed version.
            snmp.IsSelected = false;
            Assert.True(snmp.IsStatusWarning);
            Assert.Equal("Will be removed (1.0 installed)", snmp.StatusText);

            // Two Next calls go from Components through Options to the install, as in the first
            // test.
            wizard.NextCommand.Execute(null);
            wizard.NextCommand.Execute(null);
            Until(() => wizard.Page == WizardPage.Finish);

            Assert.Contains("Master Protocols (SNMP)", wizard.ResultMessage);
            // bacnet is updated to 2.0 and snmp is removed.
            Assert.Equal(["bacnet:2.0"], Context().Installed.Components.Select(c => c.Id + ":" + c.Version));
        }

        [Fact]
        public void WizardRejectsBadFolderAndKeepsSelectionAcrossLanguages()
        {
            var ctx = Context();
            // AskLanguage stands in for the language dialog and always answers "de".
            var wizard = new WizardViewModel(ctx, false) { AskLanguage = () => "de" };
            Select(wizard, "snmp");
            var closed = false;
            wizard.CloseRequested += (_, _) => closed = true;

            wizard.ChangeLanguageCommand.Execute(null);
            // Changing language closes the wizard; ChosenLanguage keeps the answer.
            Until(() => closed);
            Assert.Equal("de", wizard.ChosenLanguage);
            // Passing the previous wizard carries its selection into the new one.
            var again = new WizardViewModel(ctx, false, wizard);
            Assert.Equal(["snmp"], again.Components.Where(c => c.IsSelected).Select(c => c.Product.Id));

            again.NextCommand.Execute(null);
            // A relative folder sets the error and disables Next.
            again.Directory = "relative";
            Assert.True(again.HasDirectoryError);
            Assert.False(again.NextCommand.CanExecute(null));
        }

        [Fact]
        public void UninstallWindowRemovesTheSelectedRows()
        {
            _t.Engine(_pack).Install(_t.Request(InstallScope.CurrentUser, "bacnet", "dalriria"));
            var window = new UninstallViewModel(Context("--uninstall"));
            // Unticking dalriria keeps it, so only bacnet is uninstalled.
            window.Items.Single(i => i.Product.Id == "dalriria").IsSelected = false;

            window.UninstallCommand.Execute(null);
            Until(() => window.IsDone);

            Assert.Equal(SetupExitCode.Success, window.ExitCode);
            Assert.Contains("Master Protocols (BACnet)", window.ResultMessage);
            Assert.Equal(["dalriria"], Context().Installed.Components.Select(c => c.Id));
        }
    }
}
