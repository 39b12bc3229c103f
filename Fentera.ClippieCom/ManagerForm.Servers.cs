/*
 * Manages the bot server instances, each stored as one .env file in instancesDirectory whose file
 * name without extension serves as its slug. LoadInstances fills three lists from those files,
 * LoadSelectedServer copies one file's values into the edit controls, and SaveServer writes them
 * back. On save it also refreshes every file's library paths and writes start and stop launchers.
 * Starting and stopping run PowerShell scripts, and a named mutex per slug shows whether an
 * instance is running. The licensed flag set through ActivateLicense and RefreshLicense gates
 * every start, and the control-instance, seek and tab-visibility menu helpers work on the same
 * instance list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Fentera.ClippieCom
{
    internal sealed partial class ManagerForm : Form
    {
        /// <summary>
        /// Writes the pasted key to config/license.key and checks it through RefreshLicense. If
        /// licensed is still false afterwards, the file is put back as it was and RefreshLicense
        /// runs again. A key that is empty after trimming is refused before anything on disk
        /// changes.
        /// </summary>
        private void ActivateLicense()
        {
            string value = licenseKey.Text.Trim();
            if (value.Length == 0)
            {
                MessageBox.Show(this, "Paste the complete license key first.", "License key missing");
                return;
            }
            string licenseDirectory = Path.Combine(root, "config");
            Directory.CreateDirectory(licenseDirectory);
            string path = Path.Combine(licenseDirectory, "license.key");
            // The old content is captured before overwriting so a rejected key can be rolled back;
            // null means no license file existed before.
            string previousLicense = File.Exists(path) ? File.ReadAllText(path) : null;
            File.WriteAllText(path, value + Environment.NewLine, Encoding.ASCII);
            // The check below depends on RefreshLicense having updated licensed from the file just
            // written.
            RefreshLicense();
            if (!licensed)
            {
                // With no earlier file, the rejected key is deleted rather than left behind as an
                // empty or invalid license.
                if (previousLicense == null)
                {
                    File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, previousLicense);
                }
                MessageBox.Show(this, "That license is not valid for this device.", "License rejected");
                // Refreshing again makes licensed and the status text reflect the restored file
                // instead of the rejected key.
                RefreshLicense();
                return;
            }
            // The box is cleared only on success, so a rejected key stays in place for correction.
            licenseKey.Clear();
            MessageBox.Show(this, licenseStatus.Text, "License activated");
        }
        /// <summary>
        /// Rebuilds the servers, logServer and libraryInstance lists in the same order, so one
        /// index names the same instance in all three. The select argument is a slug to reselect.
        /// If it is not found, index 0 is used. Example: files a.env and b.env with select "b" give
        /// index 1 in each list. With no files, the form switches to a blank new server.
        /// </summary>
        private void LoadInstances(string select)
        {
            servers.Items.Clear();
            logServer.Items.Clear();
            libraryInstance.Items.Clear();
            // The ordinal case-insensitive sort keeps the list order stable no matter how the file
            // system returns the names.
            string[] files = Directory.GetFiles(instancesDirectory, "*.env")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (string file in files)
            {
                var slug = Path.GetFileNameWithoutExtension(file);
                var values = ReadEnvironment(file);
                // The slug is passed as the fallback, so a file without a label still shows a
                // name.
                var label = Get(values, "CLIPPIE_INSTANCE_LABEL", slug);
                // Each list gets its own InstanceItem, because one object is not shared between
                // the three controls here.
                servers.Items.Add(new InstanceItem(label, slug));
                logServer.Items.Add(new InstanceItem(label, slug));
                libraryInstance.Items.Add(new InstanceItem(label, slug));
            }
            if (files.Length == 0)
            {
                NewServer();
            }
            else
            {
                int selectedIndex = 0;
                for (int index = 0; index < servers.Items.Count; index++)
                {
                    if (((InstanceItem)servers.Items[index]).Slug == select)
                    {
                        selectedIndex = index;
                    }
                }
                servers.SelectedIndex = selectedIndex;
                logServer.SelectedIndex = selectedIndex;
                libraryInstance.SelectedIndex = selectedIndex;
            }
            // Runs in both branches, after the lists are rebuilt, so it always sees the current
            // instance set.
            EnsureControlInstance();
        }
        /// <summary>
        /// Clears the editor for a new instance. A null currentSlug makes SaveServer derive the
        /// slug from the label and refuse to overwrite an existing file. legacyChannelId is reset
        /// to 0 so a new save never carries an old channel ID. cloudPath is not reset and keeps its
        /// current text.
        /// </summary>
        private void NewServer()
        {
            currentSlug = null;
            servers.ClearSelected();
            instanceName.Clear();
            host.Clear();
            tcp.Value = 10335;
            udp.Value = 10335;
            encrypted.Checked = false;
            username.Clear();
            password.Clear();
            legacyChannelId = 0;
            channelPath.Text = "/";
            channelPassword.Clear();
            nickname.Text = "Clippie";
            authorized.Clear();
            excluded.Clear();
            directOnly.Checked = false;
            autoStart.Checked = false;
            autoBuffer.Checked = false;
            bufferMinutes.Value = 2;
            audioFormat.SelectedIndex = 0;
            instanceName.Focus();
            SetStatus("Enter the new server details, then choose Save server.");
        }
        /// <summary>
        /// Loads the selected instance's file into the controls and sets currentSlug, so a later
        /// save overwrites this file instead of creating a new one.
        /// </summary>
        private void LoadSelectedServer()
        {
            var item = servers.SelectedItem as InstanceItem;
            if (item == null)
            {
                return;
            }
            currentSlug = item.Slug;
            var values = ReadEnvironment(Path.Combine(instancesDirectory, item.Slug + ".env"));
            instanceName.Text = Get(values, "CLIPPIE_INSTANCE_LABEL", item.Text);
            host.Text = Get(values, "TEAMTALK_HOST", "");
            tcp.Value = Number(values, "TEAMTALK_TCP_PORT", 10335);
            udp.Value = Number(values, "TEAMTALK_UDP_PORT", 10335);
            encrypted.Checked = Boolean(values, "TEAMTALK_ENCRYPTED");
            username.Text = Get(values, "TEAMTALK_USERNAME", "");
            password.Text = Get(values, "TEAMTALK_PASSWORD", "");
            // A stored channel ID is kept only for older files that have no channel path.
            legacyChannelId = (int)Number(values, "TEAMTALK_CHANNEL_ID", 0);
            // The path defaults to "/" only when there is no legacy ID. Example: a file with
            // TEAMTALK_CHANNEL_ID=7 and no path leaves the box empty, and the description below
            // names ID 7.
            channelPath.Text = Get(values, "TEAMTALK_CHANNEL_PATH", legacyChannelId == 0 ? "/" : "");
            channelPassword.Text = Get(values, "TEAMTALK_CHANNEL_PASSWORD", "");
            channelPath.AccessibleDescription = "Enter the normal TeamTalk channel path. Use / for the root channel or a path such as /lq.";
            if (channelPath.Text.Length == 0 && legacyChannelId > 0)
            {
                channelPath.AccessibleDescription = "This older server still uses channel ID " + legacyChannelId + ". Enter a normal path such as / or /lq to replace it.";
            }
            nickname.Text = Get(values, "TEAMTALK_NICKNAME", "Clippie");
            authorized.Text = Get(values, "TEAMTALK_ALLOWED_USERS", "");
            excluded.Text = Get(values, "TEAMTALK_EXCLUDED_DISPLAY_NAMES", "");
            directOnly.Checked = Boolean(values, "TEAMTALK_DIRECT_MESSAGES_ONLY");
            autoStart.Checked = Boolean(values, "CLIPPIE_AUTO_START");
            autoBuffer.Checked = Boolean(values, "CLIPPIE_AUTO_BUFFER");
            bufferMinutes.Value = Number(values, "BUFFER_MINUTES", 2);
            audioFormat.SelectedItem = Get(values, "SAVED_AUDIO_FORMAT", "mp3");
            // Falls back to the current box text. ExpandEnvironmentVariables replaces %NAME%
            // references with their values for display.
            cloudPath.Text = Environment.ExpandEnvironmentVariables(Get(values, "CLOUD_PORTABLE_PATH", cloudPath.Text));
            // Keeps the log tab's selection on the same instance as the server being edited.
            for (int index = 0; index < logServer.Items.Count; index++)
            {
                if (((InstanceItem)logServer.Items[index]).Slug == item.Slug)
                {
                    logServer.SelectedIndex = index;
                }
            }
        }
        /// <summary>
        /// Validates the editor and writes the instance file. For an existing instance the slug
        /// stays currentSlug even if the label changes, so only the label in the file is renamed.
        /// All checks happen before WriteEnvironment, so an invalid entry writes nothing.
        /// </summary>
        private void SaveServer()
        {
            var label = instanceName.Text.Trim();
            var slug = currentSlug ?? Slug(label);
            if (slug.Length == 0 || label.Length == 0 || host.Text.Trim().Length == 0 || username.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Instance name, host, and bot account username are required.", "Missing information");
                return;
            }
            var path = Path.Combine(instancesDirectory, slug + ".env");
            // The duplicate-name check applies only to new instances; editing an existing one is
            // meant to overwrite its file.
            if (currentSlug == null && File.Exists(path))
            {
                MessageBox.Show(this, "An instance with that name already exists.", "Name already used");
                return;
            }
            var values = new Dictionary<string, string>
            {
                { "CLIPPIE_INSTANCE_LABEL", label },
                { "TEAMTALK_HOST", host.Text.Trim() },
                { "TEAMTALK_TCP_PORT", tcp.Value.ToString() },
                { "TEAMTALK_UDP_PORT", udp.Value.ToString() },
                { "TEAMTALK_USERNAME", username.Text.Trim() },
                { "TEAMTALK_PASSWORD", password.Text },
                { "TEAMTALK_ENCRYPTED", encrypted.Checked ? "true" : "false" }
            };
            var selectedChannelPath = channelPath.Text.Trim();
            // An empty path is allowed and means the legacy channel ID stays in use.
            if (selectedChannelPath.Length > 0 && !selectedChannelPath.StartsWith("/"))
            {
                MessageBox.Show(this, "The channel path must start with /. Use / for the root channel or a path such as /lq.", "Invalid channel path");
                return;
            }
            values["TEAMTALK_CHANNEL_PATH"] = selectedChannelPath;
            // Any path clears the legacy ID to "0". With no path the old ID is written back.
            // Example: legacy ID 7 plus path /lq saves PATH=/lq and ID=0.
            values["TEAMTALK_CHANNEL_ID"] = selectedChannelPath.Length > 0 ? "0" : legacyChannelId.ToString();
            values["TEAMTALK_CHANNEL_PASSWORD"] = channelPassword.Text;
            values["TEAMTALK_NICKNAME"] = nickname.Text.Trim().Length == 0 ? "Clippie" : nickname.Text.Trim();
            values["TEAMTALK_ALLOWED_USERS"] = authorized.Text.Trim();
            values["TEAMTALK_EXCLUDED_DISPLAY_NAMES"] = excluded.Text.Trim();
            values["TEAMTALK_DIRECT_MESSAGES_ONLY"] = directOnly.Checked ? "true" : "false";
            values["CLIPPIE_AUTO_START"] = autoStart.Checked ? "true" : "false";
            values["CLIPPIE_AUTO_BUFFER"] = autoBuffer.Checked ? "true" : "false";
            values["BUFFER_MINUTES"] = bufferMinutes.Value.ToString();
            // The values from here on are fixed or derived from the slug, so each save sets them
            // to these values whatever they were before.
            values["SEGMENT_SECONDS"] = "10";
            values["MAX_MANUAL_MINUTES"] = "120";
            values["DATA_PATH"] = "./data";
            // The %LOCALAPPDATA% reference is stored literally and not expanded here.
            values["TEMP_PATH"] = "%LOCALAPPDATA%/Clippie/" + slug + "/temporary";
            values["SAVE_PATH"] = "./data/" + slug + "/saved";
            values["SAVED_AUDIO_FORMAT"] = audioFormat.Text;
            values["PLAYBACK_VOLUME_PERCENT"] = "30";
            values["PLAYBACK_LIBRARY_PATHS"] = "";
            // Left empty here; UpdateLibraries fills it for every file just after the write.
            values["PLAYBACK_INSTANCE_PATHS"] = "";
            values["CLOUD_DOWNLOAD_TIMEOUT_SECONDS"] = "600";
            values["CLOUD_PORTABLE_PATH"] = cloudPath.Text.Trim();
            WriteEnvironment(path, values);
            Directory.CreateDirectory(Path.Combine(root, "data", slug, "saved", "clips"));
            Directory.CreateDirectory(Path.Combine(root, "data", slug, "saved", "recordings"));
            // Must run after WriteEnvironment so the new file is included in the path list and
            // receives it too.
            UpdateLibraries();
            WriteLaunchers(slug, label);
            currentSlug = slug;
            // Reloads all three lists and reselects the saved slug.
            LoadInstances(slug);
            SetStatus("Saved server " + label + ".");
            tabs.SelectedTab = serversPage;
            servers.Focus();
        }
        /// <summary>
        /// Builds one "slug=./data/slug/saved" entry per instance file, joined with semicolons, and
        /// writes the same text into every file. Example: a.env and b.env give
        /// "a=./data/a/saved;b=./data/b/saved". The list order here follows GetFiles without
        /// sorting.
        /// </summary>
        private void UpdateLibraries()
        {
            var paths = Directory.GetFiles(instancesDirectory, "*.env")
                .Select(path => Path.GetFileNameWithoutExtension(path) + "=./data/" + Path.GetFileNameWithoutExtension(path) + "/saved");
            string pathText = string.Join(";", paths);
            foreach (string file in Directory.GetFiles(instancesDirectory, "*.env"))
            {
                var values = ReadEnvironment(file);
                values["PLAYBACK_INSTANCE_PATHS"] = pathText;
                WriteEnvironment(file, values);
            }
        }
        /// <summary>
        /// Writes start and stop .cmd launchers into root, named after the label. Every run of
        /// characters that Windows forbids in file names becomes one "-". Example: "Main: Lobby/LQ"
        /// gives "Main- Lobby-LQ". A label that is empty after this falls back to the slug.
        /// </summary>
        private void WriteLaunchers(string slug, string label)
        {
            var safeLabel = Regex.Replace(label, "[<>:\"/\\\\|?*]+", "-").Trim();
            if (safeLabel.Length == 0)
            {
                safeLabel = slug;
            }
            // %~dp0 expands to the launcher's own folder, so the PowerShell script is looked up
            // next to the .cmd file.
            File.WriteAllText(Path.Combine(root, "_Start Clippie " + safeLabel + ".cmd"), "@echo off\r\npowershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0Start-Clippie.ps1\" -EnvironmentFile \"./config/instances/" + slug + ".env\" -InstanceName \"" + slug + "\"\r\n", Encoding.ASCII);
            File.WriteAllText(Path.Combine(root, "_Stop Clippie " + safeLabel + ".cmd"), "@echo off\r\npowershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0Stop-Clippie.ps1\" -InstanceName \"" + slug + "\"\r\n", Encoding.ASCII);
        }
        /// <summary>
        /// Menu entry point that uses SelectedSlug and reports a missing selection in a dialog
        /// instead of the status line.
        /// </summary>
        private void StartServer()
        {
            var slug = SelectedSlug();
            if (slug == null)
            {
                MessageBox.Show(this, "Choose a configured server first.", "No server selected");
                return;
            }
            StartServer(slug, false);
        }
        /// <summary>
        /// Shared start path. It refuses when unlicensed or already running, then launches
        /// Start-Clippie.ps1 headless without waiting. "Starting" therefore means only that the
        /// script process was launched. automatic only changes the prefix of the already-running
        /// message.
        /// </summary>
        private void StartServer(string slug, bool automatic)
        {
            if (!licensed)
            {
                SetStatus("Activate this device license before starting ClippieCom.");
                return;
            }
            if (IsInstanceRunning(slug))
            {
                SetStatus((automatic ? "Auto-start skipped: " : "") + slug + " is already running.");
                return;
            }
            // The third argument is false, unlike in StopAllServers, whose process output this
            // code reads; here nothing is read from the process.
            var info = PowerShell("Start-Clippie.ps1", "-EnvironmentFile \"./config/instances/" + slug + ".env\" -InstanceName \"" + slug + "\" -Headless", false);
            Process.Start(info);
            SetStatus("Starting " + slug + ".");
        }
        /// <summary>
        /// Treats an existing named mutex "Local\ClippieTeamTalkSdkBot-" plus the lowercased slug
        /// as a running instance. The Local\ prefix limits the lookup to the current session.
        /// Lowercasing makes differently cased slugs match the same mutex.
        /// </summary>
        private static bool IsInstanceRunning(string slug)
        {
            try
            {
                using (var mutex = Mutex.OpenExisting("Local\\ClippieTeamTalkSdkBot-" + slug.ToLowerInvariant()))
                {
                    // The mutex is opened only to prove it exists and is disposed at once; it is
                    // never waited on.
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied means the mutex exists but belongs to another context, so it still
                // counts as running.
                return true;
            }
        }
        /// <summary>
        /// Starts only instances whose file sets CLIPPIE_AUTO_START, in sorted order, and returns
        /// silently when unlicensed. Running instances are counted here so the summary can report
        /// them. The summary appears only if at least one instance was started or skipped.
        /// </summary>
        private void AutoStartConfiguredServers()
        {
            if (!licensed)
            {
                return;
            }

            int started = 0;
            int skipped = 0;
            foreach (string file in Directory.GetFiles(instancesDirectory, "*.env")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                var values = ReadEnvironment(file);
                if (!Boolean(values, "CLIPPIE_AUTO_START"))
                {
                    continue;
                }
                var slug = Path.GetFileNameWithoutExtension(file);
                if (IsInstanceRunning(slug))
                {
                    skipped++;
                    continue;
                }
                StartServer(slug, true);
                started++;
            }
            if (started > 0 || skipped > 0)
            {
                SetStatus("Automatic start: " + started + " started, " + skipped + " already running.");
            }
            RefreshServerStatuses();
        }
        /// <summary>
        /// Starts every instance file regardless of its auto-start flag. The summary at the end
        /// replaces the per-instance "Starting" status lines.
        /// </summary>
        private void StartAllServers()
        {
            if (!licensed)
            {
                SetStatus("Activate this device license before starting ClippieCom.");
                return;
            }

            int started = 0;
            int skipped = 0;
            foreach (string file in Directory.GetFiles(instancesDirectory, "*.env")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                var slug = Path.GetFileNameWithoutExtension(file);
                if (IsInstanceRunning(slug))
                {
                    skipped++;
                    continue;
                }
                StartServer(slug, false);
                started++;
            }
            RefreshServerStatuses();
            SetStatus("All instances: " + started + " started, " + skipped + " already running.");
        }
        /// <summary>
        /// Rebuilds the control-instance submenu on each call. Entries 1 to 9 get prefixes "1." to
        /// "9.", the tenth gets "0.", and later ones get none. Example: the eleventh instance shows
        /// only its name. The check mark compares slugs without regard to case.
        /// </summary>
        private void PopulateControlInstanceMenu(ToolStripMenuItem menu)
        {
            EnsureControlInstance();
            menu.DropDownItems.Clear();
            var instances = ConfiguredInstances();
            for (int index = 0; index < instances.Count; index++)
            {
                // Declared inside the loop so each click handler captures its own instance.
                var item = instances[index];
                var shortcut = index < 9 ? (index + 1).ToString() : (index == 9 ? "0" : "");
                var entry = new ToolStripMenuItem((shortcut.Length > 0 ? shortcut + ". " : "") + item.Text)
                {
                    Checked = string.Equals(item.Slug, controlSlug, StringComparison.OrdinalIgnoreCase)
                };
                entry.Click += delegate
                {
                    SelectControlSlug(item.Slug, item.Text, true);
                };
                menu.DropDownItems.Add(entry);
            }
            if (instances.Count == 0)
            {
                // A disabled placeholder keeps an empty submenu from looking broken.
                menu.DropDownItems.Add("No configured instances").Enabled = false;
            }
        }
        /// <summary>
        /// Saves the choice through SaveManagerSettings before any announcement, so the selection
        /// persists even when announce is false.
        /// </summary>
        private void SelectControlSlug(string slug, string label, bool announce)
        {
            controlSlug = slug;
            SaveManagerSettings();
            if (announce)
            {
                AnnounceControlInstance("Control instance selected: " + label + ".");
            }
        }
        private void ToggleControlInstance()
        {
            EnsureControlInstance();
            if (controlSlug == null)
            {
                return;
            }
            // First throws if no configured instance matches, so this relies on
            // EnsureControlInstance leaving controlSlug either null or a configured slug.
            var item = ConfiguredInstances().First(value => string.Equals(value.Slug, controlSlug, StringComparison.OrdinalIgnoreCase));
            if (IsInstanceRunning(controlSlug))
            {
                StopServer(controlSlug);
                AnnounceControlInstance(item.Text + " stopped.");
            }
            else
            {
                StartServer(controlSlug, false);
                AnnounceControlInstance(item.Text + " starting.");
            }
        }
        /// <summary>
        /// Stops the control instance if it is running, then starts it. StartServer checks the
        /// mutex again, so it only launches if the mutex is already gone by then.
        /// </summary>
        private void RestartControlInstance()
        {
            EnsureControlInstance();
            if (controlSlug == null)
            {
                return;
            }
            if (IsInstanceRunning(controlSlug))
            {
                StopServer(controlSlug);
            }
            StartServer(controlSlug, false);
            AnnounceControlInstance("Restarting control instance " + controlSlug + ".");
        }
        private void OpenControlInstanceFolder()
        {
            EnsureControlInstance();
            if (controlSlug == null)
            {
                return;
            }
            // The folder is created first so explorer opens an existing directory; the path is
            // quoted so spaces survive.
            var directory = LibraryRoot(controlSlug, false);
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"") { UseShellExecute = true });
        }
        /// <summary>
        /// Builds a seek submenu whose items send SEEK with direction times seconds. Example:
        /// direction -1 and 30 send "-30". CommandInstanceSlug is evaluated at click time, not when
        /// the menu is built.
        /// </summary>
        private ToolStripMenuItem BuildSeekMenu(string title, int direction)
        {
            var menu = new ToolStripMenuItem(title);
            foreach (int seconds in new[] { 5, 10, 15, 30, 60 })
            {
                // Copies the loop value so each click handler keeps its own amount.
                int amount = seconds;
                menu.DropDownItems.Add(amount + " seconds", null, delegate
                {
                    SendManagerCommand(CommandInstanceSlug(), "SEEK", (direction * amount).ToString());
                });
            }
            menu.DropDownItems.Add("Custom...", null, delegate
            {
                var value = Prompt(this, title, "Number of seconds:", "10");
                int seconds;

                // A null result from Prompt means cancel and shows nothing. Other input must parse
                // to 1 through 86400 seconds, one day.
                if (value != null && int.TryParse(value, out seconds) && seconds > 0 && seconds <= 86400)
                {
                    SendManagerCommand(CommandInstanceSlug(), "SEEK", (direction * seconds).ToString());
                }
                else if (value != null)
                {
                    MessageBox.Show(this, "Enter 1 through 86400 seconds.", "Invalid duration");
                }
            });
            return menu;
        }
        /// <summary>
        /// Adds a checkable item that shows or hides a tab. After each change the check mark is
        /// reset to match whether the page is really present. Example: unchecking the last tab is
        /// refused, so Checked is set back to true. That raises the handler again,
        /// SetTabVisible(true) returns at once, and the states agree, which ends the loop.
        /// </summary>
        private void AddTabVisibilityItem(ToolStripMenuItem menu, TabPage page, string label)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label);
            item.CheckOnClick = true;
            item.Checked = true;
            item.CheckedChanged += delegate
            {
                SetTabVisible(page, item.Checked);
                bool visible = tabs.TabPages.Contains(page);
                if (item.Checked != visible)
                {
                    item.Checked = visible;
                }
            };
            menu.DropDownItems.Add(item);
        }
        /// <summary>
        /// Shows or hides a page while keeping the fixed order setup, servers, library, logs. The
        /// insert index counts the shown pages that come earlier in that order. Example: with setup
        /// and logs shown, showing library (position 2) counts only setup and inserts at 1. Hiding
        /// is refused when only one page is left.
        /// </summary>
        private void SetTabVisible(TabPage page, bool visible)
        {
            bool present = tabs.TabPages.Contains(page);
            if (visible == present)
            {
                return;
            }
            if (visible)
            {
                TabPage[] ordered = { setupPage, serversPage, libraryPage, logsPage };
                int requestedIndex = Array.IndexOf(ordered, page);
                int insertIndex = 0;
                foreach (TabPage existing in tabs.TabPages)
                {
                    if (Array.IndexOf(ordered, existing) < requestedIndex)
                    {
                        insertIndex++;
                    }
                }
                tabs.TabPages.Insert(insertIndex, page);
                tabs.SelectedTab = page;
            }
            else if (tabs.TabPages.Count == 1)
            {
                MessageBox.Show(this, "At least one tab must remain visible.", "Cannot hide every tab");
            }
            else
            {
                tabs.TabPages.Remove(page);
            }
        }
        /// <summary>
        /// Opens a file from root with its associated program through the shell, after checking
        /// that it exists.
        /// </summary>
        private void OpenTextFile(string fileName, string label)
        {
            string path = Path.Combine(root, fileName);
            if (!File.Exists(path))
            {
                MessageBox.Show(this, fileName + " is missing.", label + " unavailable");
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        /// <summary>
        /// Asks for confirmation, then runs Stop-Clippie.ps1 for "all" and shows its output as the
        /// status. The calling thread waits until the script closes its output streams.
        /// </summary>
        private void StopAllServers()
        {
            if (MessageBox.Show(this, "Stop every running Clippie instance? Active temporary buffers will be discarded and active permanent recordings may be interrupted.", "Stop all instances", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            var info = PowerShell("Stop-Clippie.ps1", "-InstanceName \"all\"", true);
            using (var process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so a script that fills the error pipe first cannot hold up this read.
                var stderrRead = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                string stderr = stderrRead.Result;
                // Both streams have already reached their end, so this bounded wait only covers
                // process exit; its result is not checked.
                process.WaitForExit(30000);
                // Combined output is trimmed. Empty output falls back to a fixed success message,
                // and any text, errors included, is shown as it is.
                string message = (stdout + Environment.NewLine + stderr).Trim();
                SetStatus(message.Length == 0 ? "All Clippie instances stopped." : message);
            }
            RefreshServerStatuses();
        }
        /// <summary>
        /// Uses KeysConverter to render a key combination as readable text, such as Control plus S
        /// shown as "Ctrl+S".
        /// </summary>
        private static string ShortcutDisplay(Keys keys)
        {
            return new KeysConverter().ConvertToString(keys);
        }
    }
}
