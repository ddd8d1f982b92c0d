using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SuiteSetup.Core.Install;

/// Es un producto que el programa de instalación sabe instalar.
public sealed record SuiteProduct(string Id, string DisplayName, string FolderName, string ExeName, string LocalDataFolder)
{
/// <summary>
/// Names are relative to FolderName; RelativePaths and RequiredFiles always list ExeName first,
/// then these in order.
/// </summary>
public IReadOnlyList<string> ExtraFiles { get; init; } = [];
    /// ¿En el PATH del sistema?
    public bool AddFolderToPath { get; init; }
    /// Origen de eventos.
    public string? EventSource { get; init; }
    public bool WindowsOnly { get; init; }

    /// Captura por Npcap.
    public bool UsesNpcap { get; init; }

    /// <summary>
    /// Nombres con los que se instaló antes.
    ///
    /// <para>
    /// El acceso directo lleva el nombre del catálogo; las instalaciones anteriores a
    /// <see cref="ShortcutName" />, que tenían carpeta y acceso con el nombre viejo,
    /// se siguen encontrando por estos nombres.
    /// </para>
    /// </summary>
    public IReadOnlyList<string> LegacyNames { get; init; } = [];
    /// Producto al que acompaña: se añade a la selección cuando se elige aquél.
public string? CompanionOf { get; init; }

    /// Acceso directo, con el nombre que da el catálogo.
    public string ShortcutName => SafeFileName(DisplayName);

    /// <summary>
    /// ShortcutName comes first, then each legacy name made file-safe; Distinct compares
    /// case-sensitively and keeps the first occurrence.
    /// </summary>
    public IEnumerable<string> AllNames =>
        new[] { ShortcutName }.Concat(LegacyNames.Select(SafeFileName)).Distinct();

    /// <summary>
    /// Each of the nine characters Windows forbids in file names becomes '-', so length is kept:
    /// "Master Protocols (DLMS/COSEM)" gives "Master Protocols (DLMS-COSEM)".
    /// </summary>
    static string SafeFileName(string name) =>
        new(name.Select(c => Array.IndexOf(['\\', '/', ':', '*', '?', '"', '<', '>', '|'], c) >= 0 ? '-' : c).ToArray());
    /// Clave de traducción de la descripción.
    public string DescriptionKey => $"product.{Id}.description";
    /// Nombre del proceso (sin .exe), para cerrar un programa que está abierto.
    public string ProcessName => Path.GetFileNameWithoutExtension(ExeName);
    /// Ruta del ejecutable, relativa a la carpeta de instalación.
    public string RelativeExePath => $"{FolderName}\\{ExeName}";
    /// Todos los ficheros de este producto, relativos a la carpeta de instalación.
    public IReadOnlyList<string> RelativePaths =>
        new[] { ExeName }.Concat(ExtraFiles).Select(f => $"{FolderName}\\{f}").ToList();
        /// Los ficheros que deben existir para considerarlo instalado.
        public IReadOnlyList<string> RequiredFiles => new[] { ExeName }.Concat(ExtraFiles).ToList();
}
