/*
 * Tells every top-level window that environment variables changed by broadcasting WM_SETTINGCHANGE
 * with "Environment", skipping hung windows and capping each wait at 5000 ms.
 */
using System;
using System.Runtime.InteropServices;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Avvisa i programmi aperti che le variabili d'ambiente sono cambiate.</summary>
    public static class EnvironmentBroadcast
    {
        private static readonly IntPtr HwndBroadcast = new(0xFFFF);
        private const uint WmSettingChange = 0x001A;
        private const uint SmtoAbortIfHung = 0x0002;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam,
            uint flags, uint timeout, out UIntPtr result);

        /// <summary>
        /// The result and the reply are discarded, so a window that times out is not reported.
        /// </summary>
        public static void Send() =>
            SendMessageTimeout(HwndBroadcast, WmSettingChange, UIntPtr.Zero, "Environment", SmtoAbortIfHung, 5000, out _);
    }
}
