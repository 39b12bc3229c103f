/*
 * Tests updating from two sides. UpdateTests rewrites the version manifest that the Manager's
 * update check reads, runs the Manager, and checks the status text, the dialogs and what a failed
 * hash check leaves behind. UpdaterTests builds a fresh installation and zip package in temp
 * folders and runs ClippieComUpdater.exe under mono in test mode. It checks the exit code, the
 * replaced files, the recorded backup and the logs. It also checks that config and data bytes are
 * unchanged after success and after each refusal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ClippieCom.Tests
{
    /// <summary>
    /// The update jobs. The Manager's checks reach the update server stand-in (stubs/update-server,
    /// started before the tests), whose manifest a test replaces for its own run.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Shared file that Offer edits in place, so tests using it must not run at the same time.
        /// </summary>
        private static readonly string Manifest = Path.Combine(Manager.Stubs, "build", "updates", "clippiecom", "version.txt");

        /// <summary>
        /// Runs test with the manifest set to manifest(served), or deleted when that returns null,
        /// and restores the original text in finally even if test throws.
        /// </summary>
        private static void Offer(Func<string, string> manifest, Action test)
        {
            string served = File.ReadAllText(Manifest);
            try
            {
                // The transform is called twice here, so it must return the same result both
                // times.
                if (manifest(served) == null) File.Delete(Manifest); else File.WriteAllText(Manifest, manifest(served));
                test();
            }
            finally { File.WriteAllText(Manifest, served); }
        }

        [Fact]
        public void CheckSaysUpToDateOrFailedAndAsksForANewerVersion()
        {
            // Renaming the original VERSION key and prepending VERSION=2.0.4 makes the served
            // version match the installed 2.0.4, so the check reports up to date.
            Offer(served => served.Replace("VERSION=", "VERSION=2.0.4\nOLD_VERSION="), () => Manager.Run(manager =>
            {
                Assert.Equal("ClippieCom 2.0.4 is up to date.", manager.Status);
                manager.Menu("Help", "Check for updates");
                Assert.True(manager.WaitFor(() => manager.Dialogs.Seen.Contains("Check for updates: ClippieCom 2.0.4 is up to date.")));
            }));
            // With the manifest deleted the start-up check fails, and the button must show a
            // dialog repeating that same status.
            Offer(served => null, () => Manager.Run(manager =>
            {
                Assert.StartsWith("Could not check for updates: ", manager.Status);
                manager.Button("Check for updates");
                Assert.True(manager.WaitFor(() => manager.Dialogs.Seen.Contains("Check for updates: " + manager.Status)));
            }));
            // The unchanged manifest offers 2.0.5 against the installed 2.0.4, so the check asks
            // to install.
            Offer(served => served, () => Manager.Run(manager =>
            {
                manager.Menu("Help", "Check for updates");
                Assert.True(manager.WaitFor(() => manager.Dialogs.Seen.Any(seen => seen.StartsWith("Update available: ClippieCom 2.0.5 is available. You have 2.0.4. Install it now?"))));
                // No answer is set up for this prompt; after half a second of pumping, the button
                // must be enabled and no preflight log written, showing no update work began.
                manager.Pump(500);
                Assert.True(manager.Get<Button>("updateButton").Enabled);
                Assert.False(File.Exists(Path.Combine(Manager.Root, "update-preflight.log")));
            }));
        }

        [Fact]
        public void PackageThatFailsItsHashIsRefusedAfterTheRecordingsArePushed()
        {
            // Prefixing the SHA256 value with 00 makes the advertised hash wrong while the rest of
            // the manifest stays valid.
            Offer(served => served.Replace("SHA256=", "SHA256=00"), () => Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                // One saved clip for Alpha plus a cloud folder under Root give the pre-update push
                // exactly one file to copy.
                Manager.Wav(Manager.Saved("alpha", "clips/keep.wav"), 1);
                manager.Get<TextBox>("cloudPath").Text = Path.Combine(Manager.Root, "cloud");
                // The Yes answer is registered before the check starts, so the update proceeds
                // past the prompt to the download and its hash check.
                manager.Dialogs.Answer("Update available", "Yes");
                manager.Menu("Help", "Check for updates");
                // 30 seconds allows for the push and download before the failure status appears.
                Assert.True(manager.WaitFor(() => manager.Status == "Update failed: The ClippieCom package failed its SHA-256 integrity check.", 30000));
                // The push completes before the hash fails: one file added, the clip copied under
                // cloud/data/alpha/saved, no launch log, button usable again.
                Assert.Contains("Pre-update cloud push complete: 1 added, 0 already present, 0 conflicts preserved separately.", File.ReadAllText(Path.Combine(Manager.Root, "update-preflight.log")));
                Assert.True(File.Exists(Path.Combine(Manager.Root, "cloud", "data", "alpha", "saved", "clips", "keep.wav")));
                Assert.False(File.Exists(Path.Combine(Manager.Root, "update-launch.log")));
                Assert.True(manager.Get<Button>("updateButton").Enabled);
            }));
        }
    }

    /// <summary>The updater run by itself in test mode, on an installation of its own.</summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Each call returns a new empty folder named by a GUID, so tests never share installations
        /// or packages.
        /// </summary>
        private static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "clippie-updater-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A minimal installation with the manager executable the updater looks for and a 2.0.4
        /// version file. It has retired.dll, which the package lacks, and the three config and data
        /// files that Protected reads.
        /// </summary>
        private static string Installation()
        {
            string target = Folder();
            File.WriteAllText(Path.Combine(target, "ClippieCom Manager.exe"), "old manager");
            File.WriteAllText(Path.Combine(target, "COMMERCIAL_VERSION.txt"), "2.0.4");
            File.WriteAllText(Path.Combine(target, "retired.dll"), "retired");
            Directory.CreateDirectory(Path.Combine(target, "config", "instances"));
            File.WriteAllText(Path.Combine(target, "config", "manager.ini"), "CONTROL_INSTANCE=alpha\n");
            File.WriteAllText(Path.Combine(target, "config", "instances", "alpha.env"), "SAVE_PATH=./data/alpha/saved\n");
            Manager.Wav(Path.Combine(target, "data", "alpha", "saved", "clips", "keep.wav"), 1, 7);
            return target;
        }

        /// <summary>
        /// CreateFromDirectory is given source's parent and stores its contents, so entries start
        /// with ClippieCom/; protectedFolder adds a folder of that name holding its own
        /// manager.ini.
        /// </summary>
        private static string Package(string protectedFolder = null)
        {
            string source = Path.Combine(Folder(), "ClippieCom");
            Directory.CreateDirectory(Path.Combine(source, "bin"));
            File.WriteAllText(Path.Combine(source, "bin", "library.txt"), "new library");
            File.WriteAllText(Path.Combine(source, "ClippieCom Manager.exe"), "new manager");
            File.WriteAllText(Path.Combine(source, "ClippieComUpdater.exe"), "new updater");
            File.WriteAllText(Path.Combine(source, "COMMERCIAL_VERSION.txt"), "2.0.5");
            if (protectedFolder != null)
            {
                Directory.CreateDirectory(Path.Combine(source, protectedFolder));
                File.WriteAllText(Path.Combine(source, protectedFolder, "manager.ini"), "CONTROL_INSTANCE=other\n");
            }
            string zip = Path.Combine(Folder(), "package.zip");
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(source), zip);
            return zip;
        }

        private static int Update(string zip, string target)
        {
            // Each path is quoted so spaces in temp paths stay one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Manager.Root, "ClippieComUpdater.exe") + "\" -ZipPath \"" + zip + "\" -TargetRoot \"" + target + "\" -TestMode true") { UseShellExecute = false };
            using (Process updater = Process.Start(start))
            {
                // A two-minute limit fails the assertion before ExitCode is read from a process
                // still running.
                Assert.True(updater.WaitForExit(120000));
                return updater.ExitCode;
            }
        }

        /// <summary>
        /// Base64 of each file's bytes gives arrays that Assert.Equal compares element by element,
        /// so any byte change in config or data shows up.
        /// </summary>
        private static string[] Protected(string target)
        {
            return new[] { "config/manager.ini", "config/instances/alpha.env", "data/alpha/saved/clips/keep.wav" }
                .Select(file => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(target, file)))).ToArray();
        }

        [Fact]
        public void ValidPackageReplacesTheApplicationAndKeepsConfigAndData()
        {
            string target = Installation();
            string[] before = Protected(target);
            Assert.Equal(0, Update(Package(), target));
            Assert.Equal("new manager", File.ReadAllText(Path.Combine(target, "ClippieCom Manager.exe")));
            Assert.Equal("new library", File.ReadAllText(Path.Combine(target, "bin", "library.txt")));
            Assert.False(File.Exists(Path.Combine(target, "retired.dll")));
            Assert.Equal(before, Protected(target));
            // The updater records its backup folder's path in last-protected-backup.txt in the
            // temp folder, with the replaced application, retired.dll included, under
            // replaced-application.
            string backup = File.ReadAllText(Path.Combine(Path.GetTempPath(), "last-protected-backup.txt"));
            Assert.Equal("old manager", File.ReadAllText(Path.Combine(backup, "replaced-application", "ClippieCom Manager.exe")));
            Assert.Equal("retired", File.ReadAllText(Path.Combine(backup, "replaced-application", "retired.dll")));
            Assert.Contains("NATIVE PROGRESS=100 Update complete.", File.ReadAllText(Path.Combine(target, "update.log")));
            Assert.False(File.Exists(Path.Combine(target, "update-error.log")));
        }

        [Fact]
        public void PackageWithAProtectedFolderOrATargetThatIsNoInstallationIsRefused()
        {
            string target = Installation();
            string[] before = Protected(target);
            // A package whose ClippieCom folder includes config is refused with exit code 1, and
            // the old manager and protected bytes remain.
            Assert.Equal(1, Update(Package("config"), target));
            Assert.Contains("Update contains protected folder config", File.ReadAllText(Path.Combine(target, "update-error.log")));
            Assert.Equal(before, Protected(target));
            Assert.Equal("old manager", File.ReadAllText(Path.Combine(target, "ClippieCom Manager.exe")));

            // A failure partway through replacing the application puts the moved files back.
            string zip = Package();
            // An empty entry named ClippieCom/data is added to an otherwise valid package, so the
            // refusal comes from the protected data name.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Update)) archive.CreateEntry("ClippieCom/data");
            Assert.Equal(1, Update(zip, target));
            Assert.Contains("Package attempted to replace protected content: data", File.ReadAllText(Path.Combine(target, "update-error.log")));
            Assert.Equal("retired", File.ReadAllText(Path.Combine(target, "retired.dll")));
            Assert.Equal("2.0.4", File.ReadAllText(Path.Combine(target, "COMMERCIAL_VERSION.txt")));
            Assert.Equal("old manager", File.ReadAllText(Path.Combine(target, "ClippieCom Manager.exe")));
            Assert.Equal(before, Protected(target));

            // A data file that a running instance writes after the backup fails the update and
            // keeps every line written.
            string count = Path.Combine(target, "data", "alpha", "saved", "count.txt");
            // A bash loop appends 1, 2, 3 and so on to count.txt inside the protected saved
            // folder, so the file keeps growing while the updater runs.
            Process writer = Process.Start(new ProcessStartInfo("bash", "-c 'i=0; while :; do i=$((i+1)); echo $i >> count.txt; done'") { WorkingDirectory = Path.GetDirectoryName(count), UseShellExecute = false });
            try
            {
                while (!File.Exists(count)) System.Threading.Thread.Sleep(10);
                // The wait above ensures count.txt exists before the updater starts, and the
                // update must end with exit code 1.
                Assert.Equal(1, Update(Package(), target));
            }
            finally { writer.Kill(); writer.WaitForExit(); writer.Dispose(); }
            Assert.Contains("Protected file verification failed", File.ReadAllText(Path.Combine(target, "update-error.log")));
            string[] lines = File.ReadAllLines(count);
            // The lines must run from 1 up to their count with no gap or repeat; for example, five
            // lines must read 1 to 5, so any dropped or rewritten line fails.
            Assert.Equal(Enumerable.Range(1, lines.Length).Select(number => number.ToString()), lines);
            Assert.Equal("old manager", File.ReadAllText(Path.Combine(target, "ClippieCom Manager.exe")));

            string notInstalled = Folder();
            // An empty folder has no ClippieCom Manager.exe, so the updater refuses it and writes
            // update-error.log inside it.
            Assert.Equal(1, Update(Package(), notInstalled));
            Assert.Contains("is not a ClippieCom installation (missing ClippieCom Manager.exe)", File.ReadAllText(Path.Combine(notInstalled, "update-error.log")));
        }
    }
}
