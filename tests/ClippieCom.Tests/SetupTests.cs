/*
 * Tests for the Setup, Servers, Logs and settings parts of the manager window, and for licensing.
 * Saving a server writes config/instances/<slug>.env, with the slug made from the name ("Main
 * Room" becomes main-room). It also creates the saved clips and recordings folders and a pair of
 * "_Start/_Stop Clippie <name>.cmd" launchers in Manager.Root. Settings and the chosen server are
 * stored on disk, and tests with two Manager.Run calls and reset: false check that they are read
 * back. Controls are reached by name through Manager.Get, and private methods such as
 * CaptureHotkey and WndProc through Manager.Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ClippieCom.Tests
{
    public class SetupTests
    {
        private static string Instances { get { return Path.Combine(Manager.Root, "config", "instances"); } }

        private static string[] Lines(string slug)
        {
            // Lines of one server's .env file, looked up by slug.
            return File.ReadAllLines(Path.Combine(Instances, slug + ".env"));
        }

        private static string[] ServerList(Manager manager)
        {
            return manager.Get<ListBox>("servers").Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        [Fact]
        public void ServerIsAddedEditedAndRemoved()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Main Room");
                // NewServer clears the form, so the fields below describe a second server instead
                // of editing Main Room.
                manager.Call("NewServer");
                manager.Get<TextBox>("instanceName").Text = "Second";
                manager.Get<TextBox>("host").Text = "second.example";
                manager.Get<TextBox>("username").Text = "bot";
                manager.Get<NumericUpDown>("tcp").Value = 10400;
                manager.Get<TextBox>("channelPath").Text = "/lq";
                manager.Get<ComboBox>("audioFormat").SelectedItem = "wav";
                manager.Button("Save server");
                Assert.Contains("TEAMTALK_TCP_PORT=10400", Lines("second"));
                Assert.Contains("TEAMTALK_CHANNEL_PATH=/lq", Lines("second"));
                Assert.Contains("SAVED_AUDIO_FORMAT=wav", Lines("second"));
                Assert.Contains("SAVE_PATH=./data/second/saved", Lines("second"));
                foreach (string slug in new[] { "main-room", "second" })
                    Assert.Equal(new[] { "main-room=./data/main-room/saved", "second=./data/second/saved" }, Lines(slug).Single(line => line.StartsWith("PLAYBACK_INSTANCE_PATHS=")).Substring(24).Split(';').OrderBy(path => path));
                Assert.True(Directory.Exists(Manager.Saved("second", "clips")) && Directory.Exists(Manager.Saved("second", "recordings")));
                Assert.Contains("-InstanceName \"second\"", File.ReadAllText(Path.Combine(Manager.Root, "_Start Clippie Second.cmd")));
                Assert.True(File.Exists(Path.Combine(Manager.Root, "_Stop Clippie Second.cmd")));
                // After a save the window moves to the Servers page.
                Assert.Same(manager.Get<TabPage>("serversPage"), manager.Get<TabControl>("tabs").SelectedTab);
                Assert.True(manager.WaitFor(() => ServerList(manager).SequenceEqual(new[] { "Main Room, stopped", "Second, stopped" })));

                // Selecting a server loads it into the Setup form; saving again keeps its slug.
                manager.Get<ListBox>("servers").SelectedIndex = 0;
                Assert.Equal("Main Room", manager.Get<TextBox>("instanceName").Text);
                manager.Get<TextBox>("instanceName").Text = "Main Room Renamed";
                manager.Get<TextBox>("host").Text = "edited.example";
                manager.Get<CheckBox>("autoStart").Checked = true;
                manager.Button("Save server");
                // The slug stays main-room after the rename, so the same file is updated and there
                // are still only two .env files.
                Assert.Contains("TEAMTALK_HOST=edited.example", Lines("main-room"));
                Assert.Contains("CLIPPIE_AUTO_START=true", Lines("main-room"));
                Assert.Equal(2, Directory.GetFiles(Instances).Length);

                // Removing keeps the recordings, and the launchers of a server whose name holds
                // the removed one.
                manager.AddServer("Second Floor");
                Manager.Wav(Manager.Saved("second", "clips/keep.wav"), 1);
                manager.Get<ListBox>("servers").SelectedIndex = 2;
                manager.Dialogs.Answer("Remove server", "Yes");
                manager.Button("Remove");
                Assert.False(File.Exists(Path.Combine(Instances, "second.env")));
                // The "_* Clippie Second.cmd" pattern cannot match the Second Floor launchers.
                // Those two, start and stop, must survive removing Second.
                Assert.Empty(Directory.GetFiles(Manager.Root, "_* Clippie Second.cmd"));
                Assert.Equal(2, Directory.GetFiles(Manager.Root, "_* Clippie Second Floor.cmd").Length);
                // Removing a server deletes its .env and launchers, but its recordings stay on
                // disk.
                Assert.True(File.Exists(Manager.Saved("second", "clips/keep.wav")));
                Assert.Equal(new[] { "main-room=./data/main-room/saved", "second-floor=./data/second-floor/saved" }, Lines("main-room").Single(line => line.StartsWith("PLAYBACK_INSTANCE_PATHS=")).Substring(24).Split(';').OrderBy(path => path));
                Assert.Equal(2, manager.Get<ListBox>("servers").Items.Count);
            });
        }

        [Fact]
        public void SaveWithMissingFieldOrChannelPathWithoutSlashIsRefused()
        {
            Manager.Run(manager =>
            {
                // A host of only a space counts as missing, as does an empty user name. Both saves
                // are refused.
                manager.AddServer("Room", host: " ");
                manager.AddServer("Room", user: "");
                manager.Get<TextBox>("host").Text = "tt.example";
                manager.Get<TextBox>("username").Text = "bot";
                // With all fields filled, a channel path without a leading / is still refused, so
                // no .env file is ever written.
                manager.Get<TextBox>("channelPath").Text = "lq";
                manager.Button("Save server");
                Assert.Equal(new[]
                {
                    "Missing information: Instance name, host, and bot account username are required.",
                    "Missing information: Instance name, host, and bot account username are required.",
                    "Invalid channel path: The channel path must start with /. Use / for the root channel or a path such as /lq."
                }, manager.Dialogs.Seen);
                Assert.Empty(Directory.GetFiles(Instances));
            });
        }

        [Fact]
        public void ForeignLicenseKeyIsRefusedAndEarlierKeyComesBack()
        {
            string keyFile = Path.Combine(Manager.Root, "config", "license.key");
            Manager.Run(manager =>
            {
                TextBox requestCode = manager.Get<TextBox>("requestCode");
                // The request code is five groups of four hex digits joined by hyphens, and it
                // cannot be edited.
                Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", requestCode.Text);
                Assert.True(requestCode.ReadOnly);
                // The before callback left a key file that does not fit this device, so the window
                // opens unlicensed.
                Assert.Equal("The license key is not valid for this device.", manager.Get<Label>("licenseStatus").Text);

                // A well-formed base64 key that the device check still refuses.
                manager.Get<TextBox>("licenseKey").Text = Convert.ToBase64String(new byte[256]);
                manager.Button("Activate license");
                Assert.Equal("License rejected: That license is not valid for this device.", manager.Dialogs.Seen.Single());
                // A rejected key leaves the existing key file as it was.
                Assert.Equal("earlier key", File.ReadAllText(keyFile));
                Assert.False(manager.Get<bool>("licensed"));

                manager.AddServer("Room");
                manager.Button("Start");
                Assert.Equal("Activate this device license before starting ClippieCom.", manager.Status);
                manager.Menu("Servers", "Start all");
                Assert.Equal("Activate this device license before starting ClippieCom.", manager.Status);
                // Unlicensed starts are refused before any start script runs, so the run folder is
                // never created.
                Assert.False(Directory.Exists(Path.Combine(Manager.Root, "run")));
            }, before: () => { Directory.CreateDirectory(Path.GetDirectoryName(keyFile)); File.WriteAllText(keyFile, "earlier key"); });
        }

        [Fact]
        public void LicenseWithoutKeyFileStaysUnlicensedAndLeavesNoFile()
        {
            Manager.Run(manager =>
            {
                Assert.Equal("Not licensed yet. Send the request code to get a license key.", manager.Get<Label>("licenseStatus").Text);
                manager.Get<TextBox>("licenseKey").Text = "not base64 at all";
                manager.Button("Activate license");
                // Text that is not base64 is refused, and no key file is created.
                Assert.False(File.Exists(Path.Combine(Manager.Root, "config", "license.key")));
                manager.Get<TextBox>("licenseKey").Text = "";
                manager.Button("Activate license");
                // The non-base64 key gives the same rejection as a foreign key, and empty text
                // gives its own message.
                Assert.Equal(new[] { "License rejected: That license is not valid for this device.", "License key missing: Paste the complete license key first." }, manager.Dialogs.Seen);
            });
        }

        [Fact]
        public void SettingsSurviveARestartAndRunAtStartupFollowsTheOption()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Manager.Run(manager =>
            {
                manager.Get<CheckBox>("runAtStartup").Checked = true;
                manager.Get<CheckBox>("minimizeToTray").Checked = false;
                manager.Get<CheckBox>("instanceSelectionNotes").Checked = false;
                manager.Get<NumericUpDown>("seekSmallSeconds").Value = 7;
                manager.Get<NumericUpDown>("seekLargeSeconds").Value = 90;
                // Captures Ctrl+Alt+H as the hotkey that shows or hides the manager, stored under
                // ManagerToggle.
                manager.Call("CaptureHotkey", manager.Get<TextBox>("hotkeyText"), new KeyEventArgs(Keys.Control | Keys.Alt | Keys.H));
                ListBox shortcuts = Manager.Controls(manager.Form).OfType<ListBox>().Single(list => list.AccessibleName == "Shortcuts");
                shortcuts.SelectedIndex = 1;
                // Index 1 of the shortcuts list is the clip action. Pressing Ctrl+K in the list
                // assigns it.
                Manager.KeyDown(shortcuts, Keys.Control | Keys.K);
                manager.Button("Save settings");
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Equal("\"" + Path.Combine(Manager.Root, "ClippieCom Manager.exe") + "\"", run.GetValue("ClippieCom Manager"));
            });
            Manager.Run(manager =>
            {
                Assert.True(manager.Get<CheckBox>("runAtStartup").Checked);
                Assert.False(manager.Get<CheckBox>("minimizeToTray").Checked);
                Assert.False(manager.Get<CheckBox>("instanceSelectionNotes").Checked);
                Assert.Equal(7, manager.Get<NumericUpDown>("seekSmallSeconds").Value);
                Assert.Equal(90, manager.Get<NumericUpDown>("seekLargeSeconds").Value);
                Assert.Equal("Control+Alt+H", manager.Get<TextBox>("hotkeyText").Text);
                Dictionary<string, Keys> shortcuts = manager.Get<Dictionary<string, Keys>>("actionShortcuts");
                Assert.Equal(Keys.Control | Keys.K, shortcuts["Clip"]);
                Assert.Equal(Keys.Control | Keys.Alt | Keys.H, shortcuts["ManagerToggle"]);
                ListBox list = Manager.Controls(manager.Form).OfType<ListBox>().Single(candidate => candidate.AccessibleName == "Shortcuts");
                Assert.Equal("Clip configured buffer: Ctrl+K", list.Items[1]);
                Assert.True(manager.Key(Keys.Control | Keys.K));
                // Ctrl+K now clips, and the old Alt+C is no longer handled.
                Assert.False(manager.Key(Keys.Alt | Keys.C));
                manager.Get<CheckBox>("runAtStartup").Checked = false;
                manager.Button("Save settings");
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Null(run.GetValue("ClippieCom Manager"));
            }, reset: false);
        }

        [Fact]
        public void HotkeyWithoutModifierIsRefused()
        {
            Manager.Run(manager =>
            {
                KeyEventArgs press = new KeyEventArgs(Keys.H);
                manager.Call("CaptureHotkey", manager.Get<TextBox>("hotkeyText"), press);
                // Without a modifier the key press is left alone, and the hotkey keeps its default
                // Control+Shift+Alt+C.
                Assert.False(press.SuppressKeyPress);
                Assert.Equal("Control+Shift+Alt+C", manager.Get<TextBox>("hotkeyText").Text);
            });
        }

        [Fact]
        public void MinimizingHidesToTrayAndTheHotkeyMessageTogglesTheWindow()
        {
            Manager.Run(manager =>
            {
                manager.Form.WindowState = FormWindowState.Minimized;
                // With tray minimizing on, minimizing hides the window and takes it off the
                // taskbar.
                Assert.True(manager.WaitFor(() => !manager.Form.Visible));
                Assert.False(manager.Form.ShowInTaskbar);
                Message hotkey = Message.Create(manager.Form.Handle, 0x0312, (IntPtr)0x434C, IntPtr.Zero);
                // The message built above, passed straight to WndProc, shows the hidden window and
                // restores it to Normal; a second one hides it again.
                manager.Call("WndProc", hotkey);
                Assert.True(manager.Form.Visible);
                Assert.Equal(FormWindowState.Normal, manager.Form.WindowState);
                manager.Call("WndProc", hotkey);
                Assert.False(manager.Form.Visible);
            });
        }

        [Fact]
        public void ControlNumberAndMenuPickTheControlInstance()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                manager.AddServer("Beta");
                // Ctrl+2 picks the second server, and the choice is stored as CONTROL_INSTANCE in
                // manager.ini.
                Assert.True(manager.Key(Keys.Control | Keys.D2));
                Assert.Equal("beta", manager.Get<string>("controlSlug"));
                Assert.Equal("Control instance selected: Beta, number 2.", manager.Announced);
                Assert.Contains("CONTROL_INSTANCE=beta", File.ReadAllLines(Path.Combine(Manager.Root, "config", "manager.ini")));
                // The number pad counts too. Nothing is numbered 0, so the control instance stays
                // beta.
                Assert.True(manager.Key(Keys.Control | Keys.NumPad0));
                Assert.Equal("No Clippie instance is assigned to Control+0.", manager.Announced);
                Assert.Equal("beta", manager.Get<string>("controlSlug"));
                // Ctrl+Alt+1 is not a control-instance shortcut and is not handled.
                Assert.False(manager.Key(Keys.Control | Keys.Alt | Keys.D1));
                manager.Menu("Control", "Control instance", "1. Alpha");
                Assert.Equal("alpha", manager.Get<string>("controlSlug"));
                Assert.Equal("Control instance selected: Alpha.", manager.Announced);
            });
        }

        [Fact]
        public void LogsShowTheSelectedServersLogAndFollowIt()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                TextBox log = manager.Get<TextBox>("logText");
                // The log shown is clippie.log in the selected server's saved folder, with this
                // text until the file exists.
                Assert.Equal("No log has been created for this server yet.", log.Text);
                File.WriteAllText(Manager.Saved("alpha", "clippie.log"), "first line\n");
                Assert.True(manager.WaitFor(() => log.Text == "first line\n"));
                File.AppendAllText(Manager.Saved("alpha", "clippie.log"), "second line\n");
                // The box follows the file as it grows.
                Assert.True(manager.WaitFor(() => log.Text.EndsWith("second line\n")));
                Assert.True(log.ReadOnly && log.Multiline);
            });
        }

        [Fact]
        public void TabsAreHiddenAndShownButTheLastStays()
        {
            Manager.Run(manager =>
            {
                TabControl tabs = manager.Get<TabControl>("tabs");
                manager.Menu("View", "Servers");
                // The View menu items toggle their tab: the first Servers hides it, the second
                // shows it again in its place.
                Assert.Equal(new[] { "Setup", "Recordings", "Logs" }, tabs.TabPages.Cast<TabPage>().Select(page => page.Text));
                manager.Menu("View", "Servers");
                Assert.Equal(new[] { "Setup", "Servers", "Recordings", "Logs" }, tabs.TabPages.Cast<TabPage>().Select(page => page.Text));
                foreach (string tab in new[] { "Setup", "Servers", "Recordings", "Logs" }) manager.Menu("View", tab);
                // Hiding tabs one by one stops at the last, Logs, which stays with a dialog.
                Assert.Equal(new[] { "Logs" }, tabs.TabPages.Cast<TabPage>().Select(page => page.Text));
                Assert.Equal("Cannot hide every tab: At least one tab must remain visible.", manager.Dialogs.Seen.Single());
                manager.Menu("File", "New server");
                // New server brings the hidden Setup page back and selects it.
                Assert.Same(manager.Get<TabPage>("setupPage"), tabs.SelectedTab);
            });
        }
    }
}
