using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    /// <summary>Opens web addresses in the user's browser.</summary>
    internal static class Links {
        /// <summary>
        /// When no browser can be started, the user is told and shown the address, so it can still
        /// be typed by hand.
        /// </summary>
        public static void Open(IWin32Window owner, string url) {
            try {
                // Shell execute hands the address to the default browser.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            } catch (Exception ex) {
                if (!(ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is System.IO.FileNotFoundException)) throw;
                KitProgram.LogError(ex);
                MessageBox.Show(owner, "The browser could not be opened. The address is:\n\n" + url, AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
