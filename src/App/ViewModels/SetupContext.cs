/*
 * Bundles the command line, log, environment and package, builds the install engine from them and
 * queries the installed suite once. It can also rebuild the arguments needed to relaunch with
 * elevation.
 */
using System.Collections.Generic;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.ViewModels
{
    /// <summary>Tutto ciò che serve a wizard e disinstallazione: elevati o no.</summary>
    public sealed class SetupContext
    {
        public SetupContext(SetupCommandLine commandLine, SetupLog log, InstallEnvironment env, SetupPackage package)
        {
            CommandLine = commandLine;
            Log = log;
            Env = env;
            Package = package;
            Engine = new InstallEngine(package.Pack, package.Uninstaller, env, log);
            // Runs only here and after the engine exists, so Installed is a snapshot taken when
            // the context is built.
            Installed = Engine.FindInstalled();
        }

        public SetupCommandLine CommandLine { get; }
        public SetupLog Log { get; }
        public InstallEnvironment Env { get; }
        public SetupPackage Package { get; }
        public InstallEngine Engine { get; }
        public InstalledSuite Installed { get; }

        /// <summary>Argomenti per rilanciarsi elevati: lingua, pacchetto e percorsi di prova.</summary>
        public List<string> ForwardedArgs()
        {
            // The language pair always comes first. Each other option is added as a name-value
            // pair only when it is non-null; for example, with only a payload file the list is
            // --lang, code, --payload, path.
            var args = new List<string> { "--lang", Loc.CurrentCode };
            AddIfSet(args, "--payload", CommandLine.PayloadFile);
            AddIfSet(args, "--registry-path", CommandLine.RegistryPath);
            AddIfSet(args, "--shortcuts-dir", CommandLine.ShortcutsDirectory);
            AddIfSet(args, "--localappdata-dir", CommandLine.LocalAppDataDirectory);
            return args;
        }

        private static void AddIfSet(List<string> args, string name, string value)
        {
            if (value != null)
            {
                args.Add(name);
                args.Add(value);
            }
        }
    }
}
