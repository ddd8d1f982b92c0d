using System;
using System.IO;
using SuiteSetup.Core.Install;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Spazio libero dei dischi.</summary>
    public static class DiskSpace
    {
        /// <summary>Byte liberi sul disco della cartella esistente più vicina; null se sconosciuti.</summary>
        public static long? Available(string path)
        {
            var folder = InstallPaths.NearestExistingFolder(path);
            if (folder == null) return null;
            try
            {
                return new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
