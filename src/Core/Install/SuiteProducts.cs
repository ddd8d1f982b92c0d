/*
 * Holds the fixed catalogue of installable products, together with suite-wide names for the
 * publisher, Start menu folder, default folder, uninstaller and data folder. All lists the
 * products in display order, and Find looks one up by trimmed id, ignoring case. A caller's
 * selection of ids can pass through WithCompanions, which appends companion products whose parent
 * was chosen. It can then go through Sorted, which turns the ids back into products in catalogue
 * order. Neither step changes the catalogue itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SuiteSetup.Core.Install;

/// Los productos de DalriRia que el programa de instalación sabe instalar.
public static class SuiteProducts
{
    public const string SuiteName = "DalriRia";
    public const string Publisher = "DalriRia";
// La clave se quedó como estaba. Cambiarla dejaría huérfana la desinstalación de
// todas las instalaciones ya hechas.
public const string RegistryKeyName = "ClientProtocolli";
public const string StartMenuFolder = "DalriRia";

// Carpetas del menú Inicio con el nombre anterior de la suite.
public static IReadOnlyList<string> LegacyStartMenuFolders { get; } = ["Client Protocolli"];
    public const string DefaultFolderName = "DalriRia";
    public const string UninstallerName = "Uninstall.exe";
    public const string ThirdPartyNoticesName = "LICENCIAS-DE-TERCEROS.txt";
public const string DataFolderName = "Data";

    /// El orden de presentación del catálogo.
    public static IReadOnlyList<SuiteProduct> All { get; } =
    [
        new(Id: "bacnet", DisplayName: "Master Protocols (BACnet)", FolderName: "BACnet Client", ExeName: "BACnetClient.exe", LocalDataFolder: "BACnetClient")
        {
            // Older installs used these names for their folder and shortcut, and AllNames on the
            // product joins them, after character cleanup, with the current shortcut name.
            LegacyNames = ["BACnet Client", "Master-BACnet"],
        },
        new(Id: "snmp", DisplayName: "Master Protocols (SNMP)", FolderName: "SNMP Manager", ExeName: "SnmpManager.exe", LocalDataFolder: "SnmpManager")
        {
            LegacyNames = ["SNMP Manager", "Master-SNMP"],
        },
        new(Id: "modbus", DisplayName: "Master Protocols (Modbus)", FolderName: "Modbus Master", ExeName: "ModbusMaster.exe", LocalDataFolder: "ModbusMaster")
        {
            LegacyNames = ["Modbus Master", "Master-Modbus"],
        },
        new(Id: "opcua", DisplayName: "Master Protocols (OPC UA)", FolderName: "OPC UA Viewer", ExeName: "OpcUaViewer.exe", LocalDataFolder: "OpcUaViewer")
        {
            LegacyNames = ["OPC UA Viewer", "Master-OPCUA"],
        },
        new(Id: "opcda", DisplayName: "Master Protocols (OPC DA)", FolderName: "OPC DA Client", ExeName: "OpcDaClient.exe", LocalDataFolder: "OpcDaClient")
        {
            WindowsOnly = true,
            LegacyNames = ["OPC DA Client", "Master-OPCDA"],
        },
        new(Id: "iec104", DisplayName: "Master Protocols (IEC 60870-5-104)", FolderName: "IEC 104 Client", ExeName: "Iec104Client.exe", LocalDataFolder: "Iec104Client")
        {
            LegacyNames = ["IEC 104 Client", "Master-IEC104"],
        },
        new(Id: "dlms", DisplayName: "Master Protocols (DLMS/COSEM)", FolderName: "Master-DLMS", ExeName: "DlmsClient.exe", LocalDataFolder: "DlmsClient")
        {
            LegacyNames = ["Master-DLMS"],
        },
        new(Id: "profinet-dcp", DisplayName: "Master Protocols (PROFINET DCP)", FolderName: "ProfinetDcpClient", ExeName: "ProfinetDcpClient.exe", LocalDataFolder: "ProfinetDcpClient") { UsesNpcap = true },
        new(Id: "profinet-io", DisplayName: "Master Protocols (PROFINET IO)", FolderName: "ProfinetIoClient", ExeName: "ProfinetIoClient.exe", LocalDataFolder: "ProfinetIoClient"),
        new(Id: "profinet-rt", DisplayName: "Master Protocols (PROFINET RT)", FolderName: "ProfinetRtMonitor", ExeName: "ProfinetRtMonitor.exe", LocalDataFolder: "ProfinetRtMonitor") { UsesNpcap = true },
        new(Id: "opcxmlda", DisplayName: "Master Protocols (OPC XML-DA)", FolderName: "OpcXmlDaClient", ExeName: "OpcXmlDaClient.exe", LocalDataFolder: "OpcXmlDaClient"),
        new(Id: "ocpp", DisplayName: "Master Protocols (OCPP)", FolderName: "OcppMonitor", ExeName: "OcppMonitor.exe", LocalDataFolder: "OcppMonitor"),
new(Id: "dalriria", DisplayName: "MasterGateway", FolderName: "DalriRia", ExeName: "DalriRia.exe", LocalDataFolder: "DalriRia")
        {
            ExtraFiles = ["dalriria-cli.exe"],
            AddFolderToPath = true,
            EventSource = "DalriRia",
            LegacyNames = ["DalriRia"],
        },
new(Id: "diagnostica", DisplayName: "MasterGateway Diagnostica", FolderName: "DalriRiaDiagnostica", ExeName: "DalriRiaDiagnostica.exe", LocalDataFolder: "DalriRiaDiagnostica")
        {
            ExtraFiles = ["dalriria-diag.exe"],
            AddFolderToPath = true,
            CompanionOf = "dalriria",
        },
    ];
    /// <summary>
    /// Trims the id before the case-insensitive comparison, so " Modbus " finds the modbus product.
    /// An unknown id gives null, and so does a null id, because every Id in the catalogue is
    /// non-null.
    /// </summary>
    public static SuiteProduct? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// Añade los productos acompañantes que falten de los productos elegidos.
    public static List<string> WithCompanions(this IEnumerable<string> ids, Func<SuiteProduct, bool> available)
    {
        // Copies the input into a new list, so the caller's sequence is left as it is, its order
        // and any duplicates are kept, and companions are appended after it.
        var chosen = ids.ToList();

        // Only products that name a parent and pass the available predicate are visited, in
        // catalogue order. Here only diagnostica names a parent, so at most one id is added.
        foreach (var p in All.Where(p => p.CompanionOf is not null && available(p)))
        {
            // Both checks ignore case. ["DalriRia"] becomes ["DalriRia", "diagnostica"], while
            // ["dalriria", "Diagnostica"] is returned unchanged.
            if (chosen.Contains(p.CompanionOf!, StringComparer.OrdinalIgnoreCase)
                && !chosen.Contains(p.Id, StringComparer.OrdinalIgnoreCase))
            {
                // The list grows while the loop runs, so a companion of a companion would be
                // picked up only if it comes later in catalogue order.
                chosen.Add(p.Id);
            }
        }

        return chosen;
    }
    /// La selección, en el orden en que se presenta el catálogo.
    public static IReadOnlyList<SuiteProduct> Sorted(IEnumerable<string> ids)
    {
        // A case-insensitive set merges duplicate and differently cased ids, and it ignores the
        // input order.
        var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        // Walks All rather than the input, so the result follows catalogue order: ["ocpp",
        // "BACNET", "bacnet"] yields bacnet then ocpp, and ids not in the catalogue are dropped.
        return All.Where(p => wanted.Contains(p.Id)).ToList();
    }
}
