using System;
using System.Security.Principal;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Diritti del processo.</summary>
    public static class Elevation
    {
        /// <summary>True se il processo gira come amministratore.</summary>
        public static bool IsElevated
        {
            get
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
