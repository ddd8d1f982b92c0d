/*
 * Tests InstallEngine.Uninstall against a suite where bacnet and dalriria were installed from a
 * 1.0 pack. Installed installs both products, with desktop shortcuts, through one engine. It then
 * returns a second engine, optionally with another environment, so uninstall only sees what the
 * install left on disk and in the registry. The cases cover full and partial removal, keeping or
 * deleting data folders, an elevated run that leaves user data to its parent, an uninstaller that
 * is still running, cancelling because a program is open, and uninstalling when nothing is
 * installed.
 */
using System.IO;
using System.Linq;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using Xunit;

namespace SuiteSetup.Tests
{
    public sealed class UninstallTests : System.IDisposable
    {
        private readonly TestSetup _t = new();
        private readonly string _pack;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own TestSetup and its
        /// own 1.0 pack.
        /// </summary>
        public UninstallTests() => _pack = _t.MakePack("1.0", ["bacnet:1.0", "dalriria:1.0"]);

        public void Dispose() => _t.Dispose();

        private InstallEngine Installed(InstallScope scope, InstallEnvironment? env = null)
        {
            // Install always uses the default environment; only the returned engine gets env.
            _t.Engine(_pack).Install(_t.Request(scope, "bacnet", "dalriria") with { DesktopShortcuts = true });
            return _t.Engine(_pack, env);
        }

        [Fact]
        public void FullUninstallRemovesEverything()
        {
            var engine = Installed(InstallScope.AllUsers);

            // An empty request removes every installed component.
            var outcome = engine.Uninstall(new UninstallRequest());

            Assert.Equal(["bacnet", "dalriria"], outcome.Removed.Select(p => p.Id));
            Assert.False(Directory.Exists(_t.Dir));
            Assert.False(Directory.Exists(_t.Env.StartMenuFolder(InstallScope.AllUsers)));
            Assert.Empty(Directory.GetFiles(_t.Env.Desktop(InstallScope.AllUsers)));
            Assert.DoesNotContain("DalriRia", _t.PathValue(InstallScope.AllUsers));
            using (var events = _t.Env.OpenEventLogApplicationKey(false)!)
                Assert.Null(events.OpenSubKey("DalriRia"));
            Assert.Null(_t.Env.OpenSuiteKey(InstallScope.AllUsers, false));
            Assert.False(outcome.UninstallerPending);
        }

        [Fact]
        public void PartialUninstallKeepsTheOtherProduct()
        {
            var engine = Installed(InstallScope.CurrentUser);

            // snmp is not installed, so only dalriria appears in Removed; ids that are not
            // installed are left out.
            var outcome = engine.Uninstall(new UninstallRequest { Components = ["dalriria", "snmp"] });

            Assert.Equal(["dalriria"], outcome.Removed.Select(p => p.Id));
            Assert.False(Directory.Exists(Path.Combine(_t.Dir, "DalriRia")));
            Assert.False(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "dalriria")));
            Assert.True(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "bacnet")));
            Assert.Equal(["bacnet"], engine.FindInstalled()!.Components.Select(c => c.Id));
            // The uninstaller stays because bacnet is still installed.
            Assert.True(File.Exists(Path.Combine(_t.Dir, "Uninstall.exe")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DataIsKeptOrDeleted(bool removeData)
        {
            var engine = Installed(InstallScope.CurrentUser);
            // Both data folders are created after the install, one under the product folder and
            // one under the redirected local app data.
            var data = Directory.CreateDirectory(Path.Combine(_t.Dir, "BACnet Client", "Data")).FullName;
            var userData = Directory.CreateDirectory(Path.Combine(_t.Root, "localappdata", "BACnetClient")).FullName;

            var outcome = engine.Uninstall(new UninstallRequest { Components = ["bacnet"], RemoveData = removeData });

            Assert.Equal(!removeData, Directory.Exists(data));
            Assert.Equal(!removeData, Directory.Exists(userData));
            // When data is kept, KeptDataFolders lists the product folder first, then the user
            // folder.
            Assert.Equal(removeData ? [] : new[] { data, userData }, outcome.KeptDataFolders);
            Assert.Equal(0, ElevatedUninstall.ExitCode(true, outcome));
        }

        [Fact]
        public void ElevatedUninstallLeavesUserDataToTheParent()
        {
            // Only the uninstall engine is elevated; the install above ran with the default
            // environment.
            var engine = Installed(InstallScope.AllUsers, _t.MakeEnv(elevated: true));
            var userData = Directory.CreateDirectory(Path.Combine(_t.Root, "localappdata", "DalriRia")).FullName;
            // Snapshot taken before uninstalling, so RemovedSince can later work out what went
            // away.
            var before = engine.FindInstalled()!;

            var outcome = engine.Uninstall(new UninstallRequest { RemoveData = true });

            Assert.True(Directory.Exists(userData));
            // Both products are listed, although only dalriria's user folder exists.
            Assert.Equal(["bacnet", "dalriria"], outcome.UserDataLeftFor.Select(p => p.Id));
            Assert.Contains(userData, outcome.KeptUserDataFolders);
            // The same outcome expects 64 when the first argument is true and 0 when it is false.
            Assert.Equal(64, ElevatedUninstall.ExitCode(true, outcome));
            Assert.Equal(0, ElevatedUninstall.ExitCode(false, outcome));

            // A non-elevated engine, like the parent, deletes the user data the elevated run left
            // behind and expects no entries back.
            var parent = _t.Engine(_pack);
            Assert.Empty(parent.DeleteUserData(parent.RemovedSince(before)));
            Assert.False(Directory.Exists(userData));
        }

        /// <summary>Lanciato da Uninstall.exe, o da una copia elevata mentre il padre Uninstall.exe attende.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunningUninstallerIsLeftPending(bool parentRunsIt)
        {
            var uninstaller = Path.Combine(_t.Dir, "Uninstall.exe");
            // false: this process runs from the uninstaller's path. true: the environment is
            // elevated with no process path, and a separate process runs from the uninstaller's
            // path.
            var engine = Installed(InstallScope.AllUsers, _t.MakeEnv(elevated: parentRunsIt, process: parentRunsIt ? "" : uninstaller));
            if (parentRunsIt)
                _t.Start(uninstaller);

            var outcome = engine.Uninstall(new UninstallRequest());

            Assert.True(outcome.UninstallerPending);
            Assert.Empty(outcome.Warnings);
            Assert.True(File.Exists(uninstaller));
            Assert.Null(engine.FindInstalled());
        }

        [Fact]
        public void CancelForARunningProgramRemovesNothing()
        {
            var engine = Installed(InstallScope.CurrentUser);
            _t.Start(_t.ProductFile("bacnet"));
            // The callback answers Cancel when a running program is found, here the started bacnet
            // exe.
            engine.OnRunningApps = _ => RunningAppsChoice.Cancel;

            var error = Assert.Throws<SetupException>(() => engine.Uninstall(new UninstallRequest()));

            Assert.Equal(SetupExitCode.Cancelled, error.Code);
            Assert.Equal("The uninstallation was cancelled. Nothing was removed.", error.UserMessage);
            // Both the registration and the shortcut survive, which shows nothing was removed.
            Assert.Equal(["bacnet", "dalriria"], engine.FindInstalled()!.Components.Select(c => c.Id));
            Assert.True(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "dalriria")));
        }

        [Fact]
        public void NothingInstalledIsNotInstalled()
        {
            // Nothing was installed, so Uninstall throws with NotInstalled.
            var error = Assert.Throws<SetupException>(() => _t.Engine(_pack).Uninstall(new UninstallRequest()));
            Assert.Equal(SetupExitCode.NotInstalled, error.Code);
        }
    }
}
