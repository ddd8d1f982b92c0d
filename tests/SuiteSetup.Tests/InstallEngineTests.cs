using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Packaging;
using Xunit;

namespace SuiteSetup.Tests
{
    public sealed class InstallEngineTests : IDisposable
    {
        private readonly TestSetup _t = new();

        public void Dispose() => _t.Dispose();

        /// <summary>Un IProgress che chiama subito, nel thread del motore.</summary>
        private sealed class Now(Action<InstallProgress> report) : IProgress<InstallProgress>
        {
            public void Report(InstallProgress value) => report(value);
        }

        [Fact]
        public void FreshInstallPlacesFilesRegistryAndShortcuts()
        {
            var engine = _t.Engine(_t.MakePack("5.0", ["bacnet:1.0", "dalriria:2.0"]));

            var outcome = engine.Install(_t.Request(InstallScope.CurrentUser, "dalriria", "bacnet"));

            Assert.Empty(outcome.Removed);
            Assert.Equal("bacnet 1.0 BACnetClient.exe", File.ReadAllText(_t.ProductFile("bacnet")));
            Assert.Equal("dalriria 2.0 dalriria-cli.exe", File.ReadAllText(_t.ProductFile("dalriria", "dalriria-cli.exe")));
            Assert.Equal(File.ReadAllBytes(_t.SetupExe), File.ReadAllBytes(Path.Combine(_t.Dir, "Uninstall.exe")));
            Assert.Empty(Directory.GetFiles(_t.Dir, "*.new", SearchOption.AllDirectories));

            var installed = engine.FindInstalled()!;
            Assert.Equal(("5.0", InstallScope.CurrentUser, true, false, "en"),
                (installed.Version, installed.Scope, installed.StartMenuShortcuts, installed.DesktopShortcuts, installed.Language));
            Assert.True(InstallPaths.SamePath(_t.Dir, installed.Directory));
            Assert.False(InstallPaths.SamePath(null, installed.Directory));
            Assert.Equal(["bacnet:1.0", "dalriria:2.0"], installed.Components.Select(c => c.Id + ":" + c.Version));
            Assert.Equal(["DalriRia.exe", "dalriria-cli.exe"], installed.Find("dalriria")!.Files);

            var link = File.ReadAllBytes(_t.StartMenuLink(InstallScope.CurrentUser, "bacnet"));
            Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
            Assert.True(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "dalriria")));
            Assert.False(Directory.Exists(_t.Env.Desktop(InstallScope.CurrentUser)));
        }

        [Fact]
        public void MaintenanceAddsUpgradesAndRemoves()
        {
            _t.Engine(_t.MakePack("1.0", ["bacnet:1.0", "snmp:1.0"], "bacnet/old.dll"))
                .Install(_t.Request(InstallScope.CurrentUser, "bacnet", "snmp"));
            Directory.CreateDirectory(Path.Combine(_t.Dir, "SNMP Manager", "Data"));

            var engine = _t.Engine(_t.MakePack("2.0", ["bacnet:2.0", "modbus:2.0", "snmp:2.0"]));
            var outcome = engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet", "modbus") with { DesktopShortcuts = true });

            Assert.Equal(["snmp"], outcome.Removed.Select(p => p.Id));
            Assert.Equal([Path.Combine(_t.Dir, "SNMP Manager", "Data")], outcome.KeptDataFolders);
            Assert.False(File.Exists(_t.ProductFile("snmp")));
            Assert.False(File.Exists(_t.ProductFile("bacnet", "old.dll")));
            Assert.Equal("bacnet 2.0 BACnetClient.exe", File.ReadAllText(_t.ProductFile("bacnet")));
            Assert.True(File.Exists(_t.ProductFile("modbus")));
            Assert.Equal(["bacnet:2.0", "modbus:2.0"], engine.FindInstalled()!.Components.Select(c => c.Id + ":" + c.Version));
            Assert.False(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "snmp")));
            Assert.True(File.Exists(_t.StartMenuLink(InstallScope.CurrentUser, "modbus")));
            Assert.True(File.Exists(Path.Combine(_t.Env.Desktop(InstallScope.CurrentUser), "Master Protocols (Modbus).lnk")));
        }

        [Fact]
        public void AllUsersInstallAddsPathOnceAndEventSource()
        {
            var pack = _t.MakePack("1.0", ["dalriria:1.0"]);
            _t.Engine(pack).Install(_t.Request(InstallScope.AllUsers, "dalriria"));
            _t.Engine(pack).Install(_t.Request(InstallScope.AllUsers, "dalriria"));

            var folder = Path.Combine(_t.Dir, "DalriRia");
            Assert.Single(_t.PathValue(InstallScope.AllUsers).Split(';'), p => InstallPaths.SamePath(p, folder));
            using var events = _t.Env.OpenEventLogApplicationKey(false)!;
            using var source = events.OpenSubKey("DalriRia");
            Assert.EndsWith("EventLogMessages.dll", (string)source!.GetValue("EventMessageFile"));
            Assert.True(_t.Engine(pack).FindInstalled()!.EventSourceRegistered);
        }

        [Fact]
        public void CancelledOrCorruptExtractionLeavesNothing()
        {
            var pack = _t.MakePack("1.0", ["bacnet:1.0", "snmp:1.0"]);
            var cancel = new CancellationTokenSource();
            Assert.ThrowsAny<OperationCanceledException>(() => _t.Engine(pack).Install(_t.Request(InstallScope.CurrentUser, "bacnet", "snmp"),
                new Now(p => { if (p.Fraction > 0.02) cancel.Cancel(); }), cancel.Token));
            Assert.False(Directory.Exists(_t.Root + "/apps"));

            var bytes = File.ReadAllBytes(pack);
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(pack + ".bad", bytes);
            var engine = _t.Engine(pack + ".bad");
            Assert.Throws<PackCorruptException>(() => engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet", "snmp")));
            Assert.False(Directory.Exists(_t.Root + "/apps"));
            Assert.Null(engine.FindInstalled());
        }

        [Fact]
        public void RunningProgramIsCancelledOrClosed()
        {
            var pack = _t.MakePack("1.0", ["bacnet:1.0"]);
            _t.Engine(pack).Install(_t.Request(InstallScope.CurrentUser, "bacnet"));
            var exe = _t.ProductFile("bacnet");
            var process = _t.Start(exe);

            var engine = _t.Engine(_t.MakePack("2.0", ["bacnet:2.0"]));
            engine.OnRunningApps = apps => apps.Single().DisplayName == "Master Protocols (BACnet)" ? RunningAppsChoice.Cancel : RunningAppsChoice.Retry;
            Assert.Throws<OperationCanceledException>(() => engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet")));
            Assert.Equal("1.0", engine.FindInstalled()!.Version);
            Assert.False(process.HasExited);

            engine.OnRunningApps = _ => RunningAppsChoice.Close;
            engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet"));
            Assert.True(process.WaitForExit(5000));
            Assert.Equal("bacnet 2.0 BACnetClient.exe", File.ReadAllText(exe));
        }

        [Fact]
        public void ShortcutKeepsATargetOutsideTheCodePage()
        {
            var dir = Path.Combine(_t.Root, "Łukasz 关");
            _t.Engine(_t.MakePack("1.0", ["bacnet:1.0"])).Install(_t.Request(InstallScope.CurrentUser, "bacnet") with { Directory = dir });

            // LinkInfo dopo l'intestazione: LocalBasePathUnicode va dall'offset in 0x1C a quello in 0x20.
            var link = File.ReadAllBytes(_t.StartMenuLink(InstallScope.CurrentUser, "bacnet"));
            const int info = 0x4C;
            var start = info + BitConverter.ToInt32(link, info + 0x1C);
            var end = info + BitConverter.ToInt32(link, info + 0x20);
            Assert.Equal(Path.Combine(dir, "BACnet Client", "BACnetClient.exe") + "\0", Encoding.Unicode.GetString(link, start, end - start));
            Assert.Equal(end + 2, info + BitConverter.ToInt32(link, info));
        }

        [Fact]
        public void FailedChecksThrowWithTheirExitCode()
        {
            var pack = _t.MakePack("1.0", ["bacnet:1.0"]);
            var engine = _t.Engine(pack);
            SetupExitCode Code(InstallEngine e, InstallRequest r) => Assert.Throws<SetupException>(() => e.Install(r)).Code;

            Assert.Equal(SetupExitCode.InvalidArguments, Code(engine, _t.Request(InstallScope.CurrentUser, "bacnet") with { Directory = "relative" }));
            Assert.Equal(SetupExitCode.InvalidArguments, Code(engine, _t.Request(InstallScope.CurrentUser)));
            Assert.Equal(SetupExitCode.InvalidArguments, Code(engine, _t.Request(InstallScope.CurrentUser, "snmp")));
            var full = _t.Engine(pack, _t.MakeEnv(freeSpace: _ => 1000));
            var error = Assert.Throws<SetupException>(() => full.Install(_t.Request(InstallScope.CurrentUser, "bacnet")));
            Assert.Equal(SetupExitCode.Failed, error.Code);
            Assert.Contains("1000 B", error.UserMessage);

            engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet"));
            Assert.Equal(SetupExitCode.InvalidArguments, Code(engine, _t.Request(InstallScope.AllUsers, "bacnet")));
            var moved = Assert.Throws<SetupException>(() => engine.Install(_t.Request(InstallScope.CurrentUser, "bacnet") with { Directory = _t.Root + "/other" }));
            Assert.Contains(_t.Dir, moved.UserMessage);
        }
    }
}
