using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    internal static class Native {
        [DllImport("user32.dll")]
        static extern int GetSystemMetricsForDpi(int index, uint dpi);
        const int SM_CXVSCROLL = 2;

        /// <summary>The width of a vertical scroll bar at this DPI.</summary>
        public static int ScrollBarWidth(int dpi) {
            // GetSystemMetricsForDpi exists from Windows 10 1607 on. Elsewhere, and where there
            // is no user32 at all, the system's width is used, which is already at the system's
            // DPI.
            try { return GetSystemMetricsForDpi(SM_CXVSCROLL, (uint)dpi); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            return SystemInformation.VerticalScrollBarWidth;
        }
    }
}
