/*
 * Turns the setup arguments into flags and values, refusing bad ones with CommandLineException,
 * whose user text is translated only when read. CreateEnvironment builds either the real
 * InstallEnvironment or one redirected to test paths, with elevation turned off. Quote does the
 * reverse of argument splitting, joining a list into one command line that splits back into the
 * same arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.Core.Install
{
    /// <summary>Argomenti non validi: Message per il log, UserMessage tradotto quando lo si legge.</summary>
    public sealed class CommandLineException : Exception
    {
        /// <summary>
        /// Kept so UserMessage can be built in whatever language is set when it is read, while
        /// Message stays fixed for the log.
        /// </summary>
        private readonly string _key;
        private readonly string _argument;

        public CommandLineException(string message, string key, string argument) : base(message)
        {
            _key = key;
            _argument = argument;
        }

        /// <summary>Nella lingua impostata al momento della lettura.</summary>
        public string UserMessage => Loc.F(_key, _argument);
    }

    /// <summary>La riga di comando del programma di installazione.</summary>
    public sealed class SetupCommandLine
    {
        public bool Quiet { get; private set; }
        public bool Passive { get; private set; }
        public bool Uninstall { get; private set; }
        public bool Help { get; private set; }
        public bool Elevated { get; private set; }
        public bool CloseApps { get; private set; }
        public InstallScope? Scope { get; private set; }
        public bool NoStartMenu { get; private set; }
        public bool DesktopShortcuts { get; private set; }
        public bool RemoveData { get; private set; }
        public string? Language { get; private set; }
        public string? LogFile { get; private set; }
        public string? PayloadFile { get; private set; }
        public string? Directory { get; private set; }
        public IReadOnlyList<string>? Components { get; private set; }
        public string? RegistryPath { get; private set; }
        public string? ShortcutsDirectory { get; private set; }
        public string? LocalAppDataDirectory { get; private set; }

        /// <summary>Opzioni con --, - o /, in qualunque maiuscolo.</summary>
        public static SetupCommandLine Parse(string[] args)
        {
            var cmd = new SetupCommandLine();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // -- is tested before -, so --quiet and -quiet both give quiet. An argument
                // without a prefix is refused, and a bare - gives an empty name that falls to the
                // default case.
                var name = arg.StartsWith("--", StringComparison.Ordinal) ? arg.Substring(2)
                    : arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal) ? arg.Substring(1)
                    : throw new CommandLineException($"argomento inatteso {arg}", "args.unknownOption", arg);

                // Value takes the next argument by advancing i, so the loop skips it; a value
                // starting with - is accepted as is. At the end of args it throws missingValue.
                string Value() => i + 1 < args.Length
                    ? args[++i]
                    : throw new CommandLineException($"manca il valore di {arg}", "args.missingValue", arg);

                // Case-insensitive match. Repeating an option overwrites the earlier value, and
                // with both --all-users and --current-user the last one wins.
                switch (name.ToLowerInvariant())
                {
                    case "quiet": case "q": cmd.Quiet = true; break;
                    case "passive": cmd.Passive = true; break;
                    case "uninstall": cmd.Uninstall = true; break;
                    case "help": cmd.Help = true; break;
                    case "elevated": cmd.Elevated = true; break;
                    case "close-apps": cmd.CloseApps = true; break;
                    case "all-users": cmd.Scope = InstallScope.AllUsers; break;
                    case "current-user": cmd.Scope = InstallScope.CurrentUser; break;
                    case "no-start-menu": cmd.NoStartMenu = true; break;
                    case "desktop-shortcuts": cmd.DesktopShortcuts = true; break;
                    case "remove-data": cmd.RemoveData = true; break;
                    case "log": cmd.LogFile = Value(); break;
                    case "payload": cmd.PayloadFile = Value(); break;
                    case "dir": cmd.Directory = Value(); break;
                    case "registry-path": cmd.RegistryPath = Value(); break;
                    case "shortcuts-dir": cmd.ShortcutsDirectory = Value(); break;
                    case "localappdata-dir": cmd.LocalAppDataDirectory = Value(); break;
                    case "lang":
                        var code = Value();
                        // Stores the code Loc.Find returns, not the text as typed.
                        cmd.Language = Loc.Find(code)?.Code
                                       ?? throw new CommandLineException($"lingua sconosciuta {code}", "args.unknownLanguage", code);
                        break;
                    case "components":
                        // Empty entries from ",," are dropped and each id is replaced by the
                        // product's own Id. The error for an unknown id shows it trimmed.
                        cmd.Components = Value().Split([','], StringSplitOptions.RemoveEmptyEntries)
                            .Select(id => SuiteProducts.Find(id)?.Id
                                          ?? throw new CommandLineException($"componente sconosciuto {id}", "args.unknownComponent", id.Trim()))
                            .ToList();
                        break;
                    default:
                        throw new CommandLineException($"opzione sconosciuta {arg}", "args.unknownOption", arg);
                }
            }

            return cmd;
        }

        /// <summary>Il PC reale, o con --registry-path un ambiente di prova come InstallEnvironment.ForTests.</summary>
        public InstallEnvironment CreateEnvironment() => RegistryPath == null
            ? InstallEnvironment.System
            : new InstallEnvironment
            {
                RegistryOverridePath = RegistryPath,
                ShortcutsOverrideRoot = ShortcutsDirectory,
                LocalAppDataOverride = LocalAppDataDirectory,
                RequireElevationForAllUsers = false,
                ElevatedProcess = false,
            };

        /// <summary>Una riga di comando di Windows che CommandLineToArgvW riporta agli stessi argomenti.</summary>
        public static string Quote(IEnumerable<string> args) => string.Join(" ", args.Select(QuoteOne));

        /// <summary>
        /// An argument with no space, tab or quote is left bare. An empty one is quoted, so it
        /// becomes "" and is not lost.
        /// </summary>
        private static string QuoteOne(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;

            // Le barre rovesciate contano solo prima di una virgoletta: lì si raddoppiano.
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Backslashes before a quote become 2n+1 to escape it; before any other character
                // they stay as they were. a\"b becomes "a\\\"b".
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the closing quote follows them: C:\My Dir\
            // becomes "C:\My Dir\\".
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
