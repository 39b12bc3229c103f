/*
 * Starts the manager window, but first refuses to run when the program's own folder lies under a
 * cloud-sync folder. IsCloudSyncedPath checks each segment of the full path against known
 * sync-folder names. Main sets up the visual styles, runs that check, and shows any exception that
 * escapes the message loop in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Fentera.ClippieCom
{
    internal static class Program
    {
        /// <summary>
        /// Returns true when any segment of the resolved path is one of two sync-folder names, or
        /// starts with a third, ignoring case.
        /// </summary>
        private static bool IsCloudSyncedPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // Splitting on both separators catches paths written with either slash. Empty
            // segments, such as one after a trailing separator, never match.
            string[] parts = fullPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            // The prefix test also matches folders that have a suffix after the base name.
            return parts.Any(part =>
                part.Equals("Dropbox", StringComparison.OrdinalIgnoreCase)
                || part.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase)
                || part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// Windows Forms needs the single-threaded apartment for the clipboard, dialogs and
        /// accessibility.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // These two calls must come before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Refuse to run from a cloud-synced folder.
            if (IsCloudSyncedPath(AppDomain.CurrentDomain.BaseDirectory))
            {
                // The check runs before ManagerForm is constructed, so nothing is read or started
                // from the synced folder.
                MessageBox.Show(
                    "ClippieCom cannot run from OneDrive, Dropbox, or iCloud Drive. Copy the complete ClippieCom folder to a normal local folder, then open the Manager there.",
                    "Move ClippieCom to a local folder",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return;
            }

            // Shows the message of any exception that escapes the message loop, and the program
            // then ends.
            try { Application.Run(new ManagerForm()); }
            catch (Exception error) { MessageBox.Show(error.Message, "ClippieCom Manager error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
