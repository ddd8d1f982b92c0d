/*
 * Finds and closes processes whose main executable is one of the given paths. Find scans every
 * process and skips those whose module cannot be read. Close first asks each to close its main
 * window, then waits against one shared deadline and kills the ones still open. WithProcess
 * reopens each process by id, so one that has already exited is only logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using SuiteSetup.Core.Infrastructure;

namespace SuiteSetup.Core.Install
{
    /// <summary>I programmi aperti che tengono i file da sostituire o togliere.</summary>
    public static class RunningApps
    {
        /// <summary>I processi il cui eseguibile è uno dei target; quelli non leggibili si saltano.</summary>
        public static IReadOnlyList<RunningApp> Find(IEnumerable<(string Exe, string App)> targets)
        {
            var list = targets.ToList();
            var found = new List<RunningApp>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string? exe;
                    try
                    {
                        // Reading MainModule can fail, for example with access denied; such
                        // processes are skipped.
                        exe = process.MainModule?.FileName;
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or ArgumentException)
                    {
                        continue;
                    }

                    // First target whose path equals the exe; the default tuple, with Exe null,
                    // means no match.
                    var match = list.FirstOrDefault(t => exe != null && InstallPaths.SamePath(t.Exe, exe));
                    if (match.Exe != null)
                        found.Add(new RunningApp(process.Id, exe!, match.App));
                }
            }

            return found;
        }

        /// <summary>Chiede a ciascuno di chiudersi; allo scadere termina quelli ancora aperti.</summary>
        public static void Close(IReadOnlyList<RunningApp> apps, TimeSpan timeout, SetupLog log)
        {
            // One deadline for all: time spent waiting for one app shortens the wait for the next.
            // With 15 s, if the first exits after 10 s, the second gets at most 5 s.
            var deadline = DateTime.UtcNow + timeout;
            foreach (var app in apps)
                WithProcess(app, log, p =>
                {
                    log.Info($"Chiusura di {app.DisplayName} (PID {app.ProcessId})");
                    p.CloseMainWindow();
                });

            foreach (var app in apps)
                WithProcess(app, log, p =>
                {
                    var left = deadline - DateTime.UtcNow;
                    // Once the deadline has passed, the wait is zero: WaitForExit only checks and
                    // then kill follows.
                    if (p.WaitForExit((int)Math.Max(0, left.TotalMilliseconds))) return;
                    log.Warn($"{app.DisplayName} (PID {app.ProcessId}) non si è chiuso: terminato");
                    p.Kill();
                    // Waits up to 5 s for the killed process; the result is not checked.
                    p.WaitForExit(5000);
                });
        }

        /// <summary>Un processo già uscito non è un errore.</summary>
        private static void WithProcess(RunningApp app, SetupLog log, Action<Process> action)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as already closed.
                using var process = Process.GetProcessById(app.ProcessId);
                action(process);
            }
            catch (ArgumentException)
            {
                log.Info($"{app.DisplayName} (PID {app.ProcessId}) già chiuso");
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                log.Warn($"{app.DisplayName} (PID {app.ProcessId}): {ex.Message}");
            }
        }
    }
}
