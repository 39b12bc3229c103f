/*
 * Tests that servers start, stop and restart, and that commands reach the control instance. A pid
 * file under Manager.Root/run shows that a start ran and is gone after a stop. Inside a using
 * block, Manager.Running makes an instance count as running, so the list, the Start/Stop button
 * and the command shortcuts can be checked. Commands are read back with Manager.Sent as
 * "NAME\targument" strings. The manager and the bot also exchange files in the saved folder: play
 * requests, base64 playlists, a JSON status, spoken replies and a tab-separated channel list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ClippieCom.Tests
{
    /// <summary>
    /// The jobs that run through the bot. A test that needs an instance running holds its mutex
    /// in its own process, as the bot holds it on Windows; starts and stops go through the
    /// installation's scripts (the stand-ins of stubs/ on PATH).
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// The pid file exists after a start script ran and is removed by a stop.
        /// </summary>
        private static string Pid(string slug)
        {
            return Path.Combine(Manager.Root, "run", slug + ".pid");
        }

        private static string[] Servers(Manager manager)
        {
            // Item text has the form "Alpha, running" or "Beta, stopped".
            return manager.Get<ListBox>("servers").Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        private static void StopAll(Manager manager)
        {
            // Yes is given first, so the Stop all confirmation goes through.
            manager.Dialogs.Answer("Stop all instances", "Yes");
            manager.Menu("Servers", "Stop all");
        }

        private static string[] Playlist(string slug)
        {
            // Each playlist line is one file path, UTF-8 encoded and then base64 encoded, and is
            // decoded back to the path here.
            return File.ReadAllLines(Manager.Saved(slug, ".clippie-manager-playlist")).Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line))).ToArray();
        }

        [Fact]
        public void ServersStartStopAndRestartAndTheListShowsWhichRun()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                manager.AddServer("Beta");
                manager.Get<ListBox>("servers").SelectedIndex = 0;
                manager.Button("Start");
                Assert.Equal("Starting alpha.", manager.Status);
                Assert.True(manager.WaitFor(() => File.Exists(Pid("alpha"))));
                // While this block holds alpha as running, the list shows it running and the
                // selected server's button reads Stop.
                using (Manager.Running("alpha"))
                {
                    Assert.True(manager.WaitFor(() => Servers(manager).SequenceEqual(new[] { "Alpha, running", "Beta, stopped" })));
                    Assert.Equal("Stop", manager.Get<Button>("startButton").Text);
                    manager.Button("Stop");
                    Assert.Equal("Stopped alpha.", manager.Status);
                    Assert.False(File.Exists(Pid("alpha")));
                    // Alpha's pid file is gone, but it still counts as running inside the block.
                    // Start all therefore reports 1 started (beta) and 1 already running (alpha).
                    manager.Menu("Servers", "Start all");
                    Assert.Equal("All instances: 1 started, 1 already running.", manager.Status);
                    Assert.True(manager.WaitFor(() => File.Exists(Pid("beta"))));
                }
                // Once the block ends, alpha reads as stopped again, and the button returns to
                // Start.
                Assert.True(manager.WaitFor(() => Servers(manager)[0] == "Alpha, stopped" && manager.Get<Button>("startButton").Text == "Start"));
                // Restart on a stopped server just starts it.
                manager.Button("Restart");
                Assert.Equal("Starting alpha.", manager.Status);
                Assert.True(manager.WaitFor(() => File.Exists(Pid("alpha"))));
                // No answer is given this time, so the confirmation dialog is shown but not
                // accepted, and alpha's pid file stays.
                manager.Menu("Servers", "Stop all");
                Assert.Equal("Stop all instances: Stop every running Clippie instance? Active temporary buffers will be discarded and active permanent recordings may be interrupted.", manager.Dialogs.Seen.Last());
                Assert.True(File.Exists(Pid("alpha")));
                StopAll(manager);
                // Each stop adds a status line in no fixed order, so the lines are sorted before
                // comparing.
                Assert.Equal(new[] { "Stopped alpha.", "Stopped beta." }, manager.Status.Split('\n').OrderBy(line => line));
                Assert.False(File.Exists(Pid("alpha")) || File.Exists(Pid("beta")));
            }, licensed: true);
        }

        /// <summary>
        /// The first run saves alpha with auto-start. The second run keeps the files (reset: false)
        /// and must start alpha on opening but leave beta stopped.
        /// </summary>
        [Fact]
        public void ServersMarkedForAutoStartStartWhenTheManagerOpens()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                manager.AddServer("Beta");
                manager.Get<ListBox>("servers").SelectedIndex = 0;
                manager.Get<CheckBox>("autoStart").Checked = true;
                manager.Button("Save server");
            });
            Manager.Run(manager =>
            {
                Assert.True(manager.WaitFor(() => File.Exists(Pid("alpha"))));
                Assert.False(File.Exists(Pid("beta")));
                StopAll(manager);
            }, licensed: true, reset: false);
        }

        [Fact]
        public void ControlInstanceStartsStopsRestartsAndOpensItsFolder()
        {
            string opened = Path.Combine(Path.GetTempPath(), "explorer-opened.txt");
            // The old file is deleted first, so a file left by an earlier run cannot satisfy the
            // wait below.
            File.Delete(opened);
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                // Ctrl+Shift+1 both starts server number 1 and makes it the control instance.
                Assert.True(manager.Key(Keys.Control | Keys.Shift | Keys.D1));
                Assert.Equal("Alpha starting and selected as the control instance.", manager.Announced);
                Assert.True(manager.WaitFor(() => File.Exists(Pid("alpha"))));
                using (Manager.Running("alpha"))
                {
                    // The same menu item starts or stops depending on the state, and stops alpha
                    // here because it counts as running.
                    manager.Menu("Control", "Start or stop control instance");
                    Assert.Equal("Alpha stopped.", manager.Announced);
                    Assert.False(File.Exists(Pid("alpha")));
                }
                manager.Menu("Control", "Restart control instance");
                Assert.Equal("Restarting control instance alpha.", manager.Announced);
                Assert.True(manager.WaitFor(() => File.Exists(Pid("alpha"))));
                Assert.True(manager.Key(Keys.Control | Keys.Shift | Keys.D2));
                // There is only one server, so number 2 has nothing assigned and only an
                // announcement follows.
                Assert.Equal("No Clippie instance is assigned to Control+Shift+2.", manager.Announced);
                manager.Menu("Control", "Open control instance folder");
                // Opening the folder records the path it was given in the temp file, which must be
                // alpha's saved folder.
                Assert.True(manager.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Manager.Saved("alpha")));
                StopAll(manager);
            }, licensed: true);
        }

        [Fact]
        public void CommandsReachTheControlInstanceByShortcutAndMenu()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                // Presses the keys, checks that the form handled them, and returns what
                // Manager.Sent reads for alpha.
                Func<Keys, string> press = keys => { Assert.True(manager.Key(keys)); return Manager.Sent("alpha"); };
                // With alpha stopped, Alt+C sends nothing and asks the user to start it.
                Assert.Null(press(Keys.Alt | Keys.C));
                Assert.Equal("Start alpha first. The server is stopped.", manager.Announced);
                using (Manager.Running("alpha"))
                {
                    // A plain clip sends CLIP with an empty argument, so the bot's configured
                    // buffer length applies.
                    Assert.Equal("CLIP\t", press(Keys.Alt | Keys.C));
                    Assert.Equal("Sent clip to alpha.", manager.Status);
                    manager.Dialogs.Answer("Clip duration", "45");
                    Assert.Equal("CLIP\t45", press(Keys.Alt | Keys.Shift | Keys.C));
                    // 301 is above the 300 second limit, so no new command goes out and the value
                    // read back is still CLIP\t45.
                    manager.Dialogs.Answer("Clip duration", "301");
                    Assert.Equal("CLIP\t45", press(Keys.Alt | Keys.Shift | Keys.C));
                    Assert.Equal("RECORD_TOGGLE\t", press(Keys.Alt | Keys.R));
                    Assert.Equal("PAUSE_TOGGLE\t", press(Keys.Control | Keys.P));
                    Assert.Equal("STOP_PLAYBACK\t", press(Keys.Control | Keys.S));
                    Assert.Equal("VOLUME_DELTA\t5", press(Keys.Control | Keys.Up));
                    Assert.Equal("VOLUME_DELTA\t-5", press(Keys.Control | Keys.Down));
                    manager.Dialogs.Answer("Playback volume", "70");
                    Assert.Equal("VOLUME_SET\t70", press(Keys.Control | Keys.U));
                    // 101 is over 100 and is refused the same way, leaving VOLUME_SET\t70 as the
                    // last command.
                    manager.Dialogs.Answer("Playback volume", "101");
                    Assert.Equal("VOLUME_SET\t70", press(Keys.Control | Keys.U));
                    Assert.Equal("LOOP_TOGGLE\t", press(Keys.Control | Keys.L));
                    Assert.Equal("PLAY_ADJACENT\t-1", press(Keys.Control | Keys.B));
                    Assert.Equal("PLAY_ADJACENT\t1", press(Keys.Control | Keys.F));
                    // Keyboard seeks add "|silent"; the menu seeks below send the bare number.
                    Assert.Equal("SEEK\t-5|silent", press(Keys.Shift | Keys.Left));
                    Assert.Equal("SEEK\t30|silent", press(Keys.Control | Keys.Shift | Keys.Right));
                    manager.Menu("Control", "Rewind", "10 seconds");
                    Assert.Equal("SEEK\t-10", Manager.Sent("alpha"));
                    manager.Dialogs.Answer("Fast forward", "90");
                    manager.Menu("Control", "Fast forward", "Custom...");
                    Assert.Equal("SEEK\t90", Manager.Sent("alpha"));
                    // 0 is below the 1 through 86400 range, so nothing is sent.
                    manager.Dialogs.Answer("Fast forward", "0");
                    manager.Menu("Control", "Fast forward", "Custom...");
                    // F8 is not handled on the starting page; only on the Recordings page does it
                    // set a bookmark.
                    Assert.False(manager.Key(Keys.F8));
                    manager.Get<TabControl>("tabs").SelectedTab = manager.Get<TabPage>("libraryPage");
                    Assert.Equal("BOOKMARK_START\t", press(Keys.F8));
                    Assert.Equal("BOOKMARK_END\t", press(Keys.F9));
                    Assert.Equal("BOOKMARK_FROM_START\t", press(Keys.Control | Keys.Alt | Keys.F8));
                    Assert.Equal("BOOKMARK_TO_END\t", press(Keys.Control | Keys.Alt | Keys.F9));
                }
                // Every prompt is recorded as "title: text", followed by the refusal for each
                // out-of-range answer, in the order they appeared.
                Assert.Equal(new[]
                {
                    "Clip duration: Seconds to save from the rolling buffer:",
                    "Clip duration: Seconds to save from the rolling buffer:",
                    "Invalid clip duration: Enter 1 through 300 seconds.",
                    "Playback volume: Volume percent, from 0 to 100:",
                    "Playback volume: Volume percent, from 0 to 100:",
                    "Invalid volume: Enter a volume from 0 through 100.",
                    "Fast forward: Number of seconds:",
                    "Fast forward: Number of seconds:",
                    "Invalid duration: Enter 1 through 86400 seconds."
                }, manager.Dialogs.Seen);
            });
        }

        [Fact]
        public void RecordingsPlayOnTheServerAndPlaybackFollowsItsStatus()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                string older = Manager.Saved("alpha", "clips/a-old.wav"), newer = Manager.Saved("alpha", "recordings/b-new.wav");
                Manager.Wav(older, 1);
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
                Manager.Wav(newer, 2);
                TabControl tabs = manager.Get<TabControl>("tabs");
                tabs.SelectedTab = manager.Get<TabPage>("libraryPage");
                ListView files = manager.Get<ListView>("libraryFiles");
                // Row 0 is the newer file, because the list is ordered newest first.
                files.Items[0].Selected = true;
                manager.Button("Play on server");
                // Playing needs the server running; otherwise a dialog explains this and nothing
                // is written.
                Assert.Equal("Server is stopped: Start the selected TeamTalk server first.", manager.Dialogs.Seen.Single());
                using (Manager.Running("alpha"))
                {
                    manager.Button("Play on server");
                    // Playing writes the chosen file's full path into .clippie-manager-play for
                    // the bot to pick up.
                    Assert.Equal(newer, File.ReadAllText(Manager.Saved("alpha", ".clippie-manager-play")));
                    // Ctrl+F2 plays slot 1, the older file, since F1 is slot 0.
                    Assert.True(manager.Key(Keys.Control | Keys.F2));
                    Assert.Equal(older, File.ReadAllText(Manager.Saved("alpha", ".clippie-manager-play")));
                    Assert.True(manager.Key(Keys.Control | Keys.Alt | Keys.P));
                    // Ctrl+Alt+P queues every listed file in list order.
                    Assert.Equal(new[] { newer, older }, Playlist("alpha"));
                    manager.Button("Shuffle all");
                    // Shuffle keeps the same files in any order, so they are sorted before
                    // comparing.
                    Assert.Equal(new[] { newer, older }, Playlist("alpha").OrderByDescending(path => path));
                    files.Items[0].Selected = false;
                    files.Items[1].Selected = true;
                    manager.Button("Play from here");
                    // "Play from here" queues from the selected row to the end, and row 1 is the
                    // last, so only the older file remains.
                    Assert.Equal(new[] { older }, Playlist("alpha"));

                    File.WriteAllText(Manager.Saved("alpha", ".clippie-manager-status.json"), "{\"playback_active\": true, \"playback_paused\": true, \"playback_position\": 30, \"playback_duration\": 120, \"bookmark_start\": 12}");
                    Label playback = manager.Get<Label>("playbackStatus");
                    TrackBar slider = manager.Get<TrackBar>("playbackPosition");
                    // The status JSON says 30 of 120 seconds, paused, with a bookmark at 12, and
                    // is shown as 0:30 of 2:00 with the bookmark at 0:12.
                    Assert.True(manager.WaitFor(() => playback.Text == "Server playback: 0:30 of 2:00, paused; bookmark start 0:12"));
                    // The slider maps the position onto 0 through 1000: 30 / 120 × 1000 = 250.
                    Assert.Equal(250, slider.Value);
                    Assert.True(slider.Enabled);
                    // Seeks are relative to the reported position. 500 is 60 seconds, and 60 − 30
                    // sends SEEK 30.
                    slider.Value = 500;
                    Assert.Equal("SEEK\t30|silent", Manager.Sent("alpha"));
                    // End moves to 120 seconds, and 120 − 30 gives SEEK 90. The status file still
                    // says 30, so each seek here is measured from 30.
                    Manager.KeyDown(slider, Keys.End);
                    Assert.Equal("SEEK\t90|silent", Manager.Sent("alpha"));
                    Manager.KeyDown(slider, Keys.PageUp);
                    Assert.Equal("SEEK\t30|silent", Manager.Sent("alpha"));
                    // Inactive playback shows "stopped" and disables the slider.
                    File.WriteAllText(Manager.Saved("alpha", ".clippie-manager-status.json"), "{\"playback_active\": false, \"bookmark_start\": null}");
                    Assert.True(manager.WaitFor(() => playback.Text == "Server playback: stopped" && !slider.Enabled));
                }
            });
        }

        [Fact]
        public void BotRepliesAreSpokenOnceAndItsChannelsFillTheChannelPath()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                string response = Manager.Saved("alpha", ".clippie-manager-response");
                File.WriteAllText(response, "Old reply.");
                // A reply file a minute old is deleted without being spoken; only fresh replies
                // are announced.
                File.SetLastWriteTimeUtc(response, DateTime.UtcNow.AddMinutes(-1));
                Assert.True(manager.WaitFor(() => !File.Exists(response)));
                File.WriteAllText(response, "Saved a 30 second clip.\n");
                // A fresh reply is spoken without its trailing newline, and the file is deleted so
                // it is spoken once.
                Assert.True(manager.WaitFor(() => manager.Announced == "Saved a 30 second clip."));
                Assert.False(File.Exists(response));

                ListBox channels = manager.Get<ListBox>("channels");
                string list = Manager.Saved("alpha", ".clippie-manager-channels");
                // Each channel line is id, name and path separated by tabs, and is listed as "name
                // — path".
                File.WriteAllText(list, "1\tRoot\t/\n2\tlq\t/lq\n");
                Assert.True(manager.WaitFor(() => channels.Items.Count == 2));
                Assert.Equal("lq — /lq", channels.Items[1].ToString());
                channels.SelectedIndex = 1;
                Assert.Equal("/lq", manager.Get<TextBox>("channelPath").Text);
                manager.Get<TextBox>("channelPath").Text = "/lq/edited";
                // A growing file reloads the list without losing the selection or overwriting the
                // path the user has since edited.
                File.AppendAllText(list, "3\tmusic\t/lq/music\n");
                Assert.True(manager.WaitFor(() => channels.Items.Count == 3));
                Assert.Equal(1, channels.SelectedIndex);
                Assert.Equal("/lq/edited", manager.Get<TextBox>("channelPath").Text);
                // Deleting the file empties the list.
                File.Delete(list);
                Assert.True(manager.WaitFor(() => channels.Items.Count == 0));
            });
        }
    }
}
