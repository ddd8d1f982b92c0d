/*
 * Records what an installed suite contains: its folder, version, scope, shortcut and language
 * choices, and its components, each carrying its own version and file list and looked up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SuiteSetup.Core.Install;

public sealed record InstalledComponent(string Id, string Version)
{
public IReadOnlyList<string> Files { get; init; }
}
public sealed record InstalledSuite
{
/// <summary>
/// Compares ids ignoring case and returns the first match, or null when none matches; Has is built
/// on this.
/// </summary>
public InstalledComponent? Find(string id) =>
        Components.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    public bool Has(string id) => Find(id) is not null;
    public string Directory { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public IReadOnlyList<InstalledComponent> Components { get; init; } = [];
    public InstallScope Scope { get; init; }
    public bool StartMenuShortcuts { get; init; }
    public bool DesktopShortcuts { get; init; }
    public string Language { get; init; }
    public bool EventSourceRegistered { get; init; }
}
