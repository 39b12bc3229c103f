/*
 * Checks start-up two ways. A normal launch must show a visible window with four tabs and six
 * top-level menus in a fixed order. A launch from a folder whose path carries a cloud-sync prefix
 * must be refused. That test copies the program and this test assembly into the folder, then runs
 * Main inside a separate AppDomain rooted there. The call goes through a CloudStart proxy on an
 * STA thread, and the dialog text comes back as a string.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ClippieCom.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowOpensWithItsTabsAndMenus()
        {
            Manager.Run(manager =>
            {
                Assert.True(manager.Form.Visible);
                // Captions are compared in order, so renaming or reordering a tab breaks this
                // assertion.
                Assert.Equal(new[] { "Setup", "Servers", "Recordings", "Logs" }, manager.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(page => page.Text));
                // Ampersands are stripped because menu captions carry mnemonic markers, so "&File"
                // compares as "File".
                Assert.Equal(new[] { "File", "Servers", "Control", "Cloud", "View", "Help" }, manager.Get<MenuStrip>("mainMenu").Items.Cast<ToolStripItem>().Select(item => item.Text.Replace("&", "")));
                // Same rather than Equal: the form's MainMenuStrip must be the very strip found
                // under the name mainMenu.
                Assert.Same(manager.Get<MenuStrip>("mainMenu"), manager.Form.MainMenuStrip);
            });
        }

        /// <summary>Main, run from a OneDrive folder, refuses with its message and opens no window.</summary>
        [Fact]
        public void StartFromCloudSyncedFolderIsRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), "OneDrive - Test", "ClippieCom");
            Directory.CreateDirectory(folder);
            // The test assembly must sit beside the executable so the new domain can load
            // CloudStart from its ApplicationBase; overwriting lets reruns reuse the folder.
            foreach (string file in new[] { "ClippieCom Manager.exe", typeof(StartTests).Assembly.GetName().Name + ".dll" })
                File.Copy(Path.Combine(Manager.Root, file), Path.Combine(folder, file), true);
            // Setting ApplicationBase makes the domain's BaseDirectory this folder, which is where
            // CloudStart loads the program from.
            AppDomain domain = AppDomain.CreateDomain("cloud", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                CloudStart start = (CloudStart)domain.CreateInstanceAndUnwrap(typeof(CloudStart).Assembly.FullName, typeof(CloudStart).FullName);
                string seen = null;
                // Windows Forms needs a single-threaded apartment; seen is written by this thread
                // and read only after Join.
                System.Threading.Thread thread = new System.Threading.Thread(() => seen = start.Run());
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                // The 60-second limit fails the test instead of hanging if Main waits on a window
                // or dialog.
                Assert.True(thread.Join(60000));
                Assert.StartsWith("Move ClippieCom to a local folder: ClippieCom cannot run from OneDrive", seen);
            }
            finally { AppDomain.Unload(domain); }
        }
    }

    /// <summary>
    /// As a MarshalByRefObject, the test calls Run through a proxy while the body executes inside
    /// the cloud-folder domain.
    /// </summary>
    public sealed class CloudStart : MarshalByRefObject
    {
        public string Run()
        {
            // Created before Main is invoked and stopped after it returns, so what it records
            // covers the whole run.
            DialogAnswerer dialogs = new DialogAnswerer();
            Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClippieCom Manager.exe"));
            // Main is non-public and static and takes no parameters, so Invoke gets null for both
            // target and arguments.
            program.GetType("Fentera.ClippieCom.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            dialogs.Stop();
            // Dialog texts are joined by newlines, and a marker line is added if any form is still
            // open after Main returns.
            return string.Join("\n", dialogs.Seen) + (Application.OpenForms.Count == 0 ? "" : "\nA window opened.");
        }
    }
}
