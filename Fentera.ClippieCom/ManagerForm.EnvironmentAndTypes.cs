/*
 * Supports the manager window with shortcut action descriptions, reading and writing of key=value
 * environment files, tray and timer event handlers, small list-item and accessibility types, an
 * update progress dialog, and copying audio libraries between local and cloud roots.
 * ReadEnvironment produces a case-insensitive dictionary, and WriteEnvironment writes such a
 * dictionary back in the fixed EnvironmentOrder. PortLibrary does its file work on a background
 * thread and hands each result back to the UI thread through BeginInvoke. The setters on
 * UpdateProgressForm can also be called from any thread, because each one re-queues itself onto
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Fentera.ClippieCom
{
    internal sealed partial class ManagerForm : Form
    {
        /// <summary>
        /// Pairs each shortcut action key with the description the user sees for it. The array
        /// order is the order in which the actions are listed. The play, move and delete slot
        /// actions are numbered 0 through 9.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] ShortcutActions = new[]
        {
            new KeyValuePair<string, string>("ManagerToggle", "Show or hide Clippie Manager"),
            new KeyValuePair<string, string>("Clip", "Clip configured buffer"),
            new KeyValuePair<string, string>("ClipDuration", "Clip a specified duration"),
            new KeyValuePair<string, string>("RecordToggle", "Start or stop recording"),
            new KeyValuePair<string, string>("PauseToggle", "Pause or resume recording/playback"),
            new KeyValuePair<string, string>("StopPlayback", "Stop playback"),
            new KeyValuePair<string, string>("SeekBackward", "Rewind small step"),
            new KeyValuePair<string, string>("SeekForward", "Fast forward small step"),
            new KeyValuePair<string, string>("SeekBackwardLarge", "Rewind large step"),
            new KeyValuePair<string, string>("SeekForwardLarge", "Fast forward large step"),
            new KeyValuePair<string, string>("VolumeUp", "Increase playback volume by 5"),
            new KeyValuePair<string, string>("VolumeDown", "Decrease playback volume by 5"),
            new KeyValuePair<string, string>("VolumeCustom", "Set custom playback volume"),
            new KeyValuePair<string, string>("PagePrevious", "Previous recordings page"),
            new KeyValuePair<string, string>("PageNext", "Next recordings page"),
            new KeyValuePair<string, string>("MovePagePrevious", "Previous recordings page alternate"),
            new KeyValuePair<string, string>("MovePageNext", "Next recordings page alternate"),
            new KeyValuePair<string, string>("SortAlphabetical", "Sort recordings alphabetically"),
            new KeyValuePair<string, string>("SortDate", "Sort recordings by date"),
            new KeyValuePair<string, string>("SortCustom", "Use custom slot order"),
            new KeyValuePair<string, string>("LoopPlayback", "Loop current server playback"),
            new KeyValuePair<string, string>("PlayAllClips", "Play all saved audio on server"),
            new KeyValuePair<string, string>("PreviousAudio", "Play previous saved audio"),
            new KeyValuePair<string, string>("NextAudio", "Play next saved audio"),
            new KeyValuePair<string, string>("BookmarkStart", "Mark bookmark start"),
            new KeyValuePair<string, string>("BookmarkEnd", "Mark bookmark end and save"),
            new KeyValuePair<string, string>("BookmarkFromStart", "Bookmark beginning to current position"),
            new KeyValuePair<string, string>("BookmarkToEnd", "Bookmark current position to end"),
            new KeyValuePair<string, string>("PlaySlot0", "Play slot 0"),
            new KeyValuePair<string, string>("PlaySlot1", "Play slot 1"),
            new KeyValuePair<string, string>("PlaySlot2", "Play slot 2"),
            new KeyValuePair<string, string>("PlaySlot3", "Play slot 3"),
            new KeyValuePair<string, string>("PlaySlot4", "Play slot 4"),
            new KeyValuePair<string, string>("PlaySlot5", "Play slot 5"),
            new KeyValuePair<string, string>("PlaySlot6", "Play slot 6"),
            new KeyValuePair<string, string>("PlaySlot7", "Play slot 7"),
            new KeyValuePair<string, string>("PlaySlot8", "Play slot 8"),
            new KeyValuePair<string, string>("PlaySlot9", "Play slot 9"),
            new KeyValuePair<string, string>("MoveSlot0", "Move slot 0"),
            new KeyValuePair<string, string>("MoveSlot1", "Move slot 1"),
            new KeyValuePair<string, string>("MoveSlot2", "Move slot 2"),
            new KeyValuePair<string, string>("MoveSlot3", "Move slot 3"),
            new KeyValuePair<string, string>("MoveSlot4", "Move slot 4"),
            new KeyValuePair<string, string>("MoveSlot5", "Move slot 5"),
            new KeyValuePair<string, string>("MoveSlot6", "Move slot 6"),
            new KeyValuePair<string, string>("MoveSlot7", "Move slot 7"),
            new KeyValuePair<string, string>("MoveSlot8", "Move slot 8"),
            new KeyValuePair<string, string>("MoveSlot9", "Move slot 9"),
            new KeyValuePair<string, string>("DeletePagePrevious", "Previous delete-slot page"),
            new KeyValuePair<string, string>("DeletePageNext", "Next delete-slot page"),
            new KeyValuePair<string, string>("DeleteSlot0", "Delete page slot 0"),
            new KeyValuePair<string, string>("DeleteSlot1", "Delete page slot 1"),
            new KeyValuePair<string, string>("DeleteSlot2", "Delete page slot 2"),
            new KeyValuePair<string, string>("DeleteSlot3", "Delete page slot 3"),
            new KeyValuePair<string, string>("DeleteSlot4", "Delete page slot 4"),
            new KeyValuePair<string, string>("DeleteSlot5", "Delete page slot 5"),
            new KeyValuePair<string, string>("DeleteSlot6", "Delete page slot 6"),
            new KeyValuePair<string, string>("DeleteSlot7", "Delete page slot 7"),
            new KeyValuePair<string, string>("DeleteSlot8", "Delete page slot 8"),
            new KeyValuePair<string, string>("DeleteSlot9", "Delete page slot 9")
        };
        /// <summary>
        /// Parses a key=value file into a dictionary whose keys ignore case. A missing file gives
        /// an empty dictionary, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ReadEnvironment(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Removes a byte order mark at the start of a line, so the first key of a file
                // saved with one is still matched.
                string clean = line.Trim().TrimStart('\uFEFF');
                // Skips blank lines, lines that start with #, and lines with no '=' at all.
                if (clean.Length == 0 || clean.StartsWith("#") || !clean.Contains("=")) continue;
                int split = clean.IndexOf('=');
                // The split uses the first '=', so "A = 'b=c'" stores key "A" with value "b=c".
                // Trim removes any run of single or double quotes from both ends, so mismatched
                // quotes are dropped as well.
                values[clean.Substring(0, split).Trim()] = clean.Substring(split + 1).Trim().Trim('"', '\'');
            }
            return values;
        }

        /// <summary>
        /// Fixes which keys WriteEnvironment writes and the order it writes them in.
        /// </summary>
        private static readonly string[] EnvironmentOrder = new[]
        {
            "CLIPPIE_INSTANCE_LABEL",
            "CLIPPIE_AUTO_START",
            "CLIPPIE_AUTO_BUFFER",
            "TEAMTALK_HOST",
            "TEAMTALK_TCP_PORT",
            "TEAMTALK_UDP_PORT",
            "TEAMTALK_USERNAME",
            "TEAMTALK_PASSWORD",
            "TEAMTALK_ENCRYPTED",
            "TEAMTALK_CHANNEL_PATH",
            "TEAMTALK_CHANNEL_ID",
            "TEAMTALK_CHANNEL_PASSWORD",
            "TEAMTALK_NICKNAME",
            "TEAMTALK_ALLOWED_USERS",
            "TEAMTALK_EXCLUDED_DISPLAY_NAMES",
            "TEAMTALK_DIRECT_MESSAGES_ONLY",
            "BUFFER_MINUTES",
            "SEGMENT_SECONDS",
            "MAX_MANUAL_MINUTES",
            "DATA_PATH",
            "TEMP_PATH",
            "SAVE_PATH",
            "SAVED_AUDIO_FORMAT",
            "PLAYBACK_VOLUME_PERCENT",
            "PLAYBACK_LIBRARY_PATHS",
            "PLAYBACK_INSTANCE_PATHS",
            "CLOUD_PORTABLE_PATH",
            "CLOUD_DOWNLOAD_TIMEOUT_SECONDS"
        };

        /// <summary>
        /// Writes only keys listed in EnvironmentOrder, in that order. Keys that are missing from
        /// values are skipped, and keys in values that are not in the list are dropped. Each value
        /// passes through Safe before it is written.
        /// </summary>
        private static void WriteEnvironment(string path, Dictionary<string, string> values)
        {
            StringBuilder text = new StringBuilder();
            foreach (string key in EnvironmentOrder)
            {
                string value;
                if (! values.TryGetValue(key, out value)) continue;
                text.Append(key).Append('=').Append(Safe(value)).AppendLine();
            }
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            RestoreFromTray();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // The flag is set before Close, so it is already true when the closing sequence runs.
            exitRequested = true;
            Close();
        }

        private void OpenMenuItem_Click(object sender, EventArgs e)
        {
            RestoreFromTray();
        }

        private void ManagerForm_Shown(object sender, EventArgs e)
        {
            // Hides to the tray first, then auto-starts servers, then runs the update check.
            if (startInTray.Checked) HideToTray();
            AutoStartConfiguredServers();
            CheckForUpdates(false);
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the slower refresh timer and refreshes the log, server statuses and
            // channels.
            RefreshLog();
            RefreshServerStatuses();
            RefreshChannels();
        }

        private void ResponseTimer_Tick(object sender, EventArgs e)
        {
            // Runs on a separate timer and polls playback status and manager responses.
            RefreshPlaybackStatus();
            ReadManagerResponses();
        }

        /// <summary>
        /// A list entry for an instance. Lists show ToString, which returns the mutable Display, so
        /// the caption can change while Text and Slug stay fixed.
        /// </summary>
        private sealed class InstanceItem
        {
            internal readonly string Text;
            internal readonly string Slug;
            internal string Display;
            internal InstanceItem(string text, string slug)
            {
                Text = text;
                Slug = slug;
                Display = text;
            }
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// A list entry for a channel, found by Id, with a caption built from its name and path.
        /// </summary>
        private sealed class ChannelItem
        {
            internal readonly int Id;
            internal readonly string Name;
            internal readonly string Path;
            internal string Text
            {
                get
                {
                    // For example, Name "Lobby" with Path "/Lobby/" shows "Lobby — /Lobby/". A
                    // blank path, or one equal to the name ignoring case, shows only the name.
                    return !string.IsNullOrWhiteSpace(Path) && !string.Equals(Path, Name, StringComparison.OrdinalIgnoreCase)
                        ? Name + " — " + Path
                        : Name;
                }
            }
            internal ChannelItem(int id, string name, string path)
            {
                Id = id;
                Name = name;
                Path = path;
            }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Identifies one saved audio file by instance slug, library root, full path and slot
        /// number.
        /// </summary>
        private sealed class RecordingItem
        {
            internal readonly string Slug;
            internal readonly string SavedRoot;
            internal readonly string Path;
            internal readonly int Slot;
            internal RecordingItem(string slug, string savedRoot, string path, int slot)
            {
                Slug = slug;
                SavedRoot = savedRoot;
                Path = path;
                Slot = slot;
            }
        }

        /// <summary>
        /// A label that screen readers announce. Setting the text and both accessible strings
        /// before raising the events means clients that read any of them get the new message.
        /// </summary>
        private sealed class AnnouncementLabel : Label
        {
            internal void Announce(string message)
            {
                Text = message;
                AccessibleName = message;
                AccessibleDescription = message;
                AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
                AccessibilityNotifyClients(AccessibleEvents.SystemAlert, -1);
            }
        }

        /// <summary>
        /// A track bar that reports SpokenValue to accessibility clients instead of its numeric
        /// position.
        /// </summary>
        private sealed class TimeTrackBar : TrackBar
        {
            internal string SpokenValue = "stopped";
            /// <summary>
            /// Call this after changing SpokenValue, because assigning the field raises no event by
            /// itself.
            /// </summary>
            internal void NotifyValueChanged()
            {
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }

            protected override AccessibleObject CreateAccessibilityInstance()
            {
                return new TimeTrackBarAccessibleObject(this);
            }

            private sealed class TimeTrackBarAccessibleObject : ControlAccessibleObject
            {
                private readonly TimeTrackBar owner;
                internal TimeTrackBarAccessibleObject(TimeTrackBar owner) : base(owner) { this.owner = owner; }
                /// <summary>
                /// Replaces the numeric value with the spoken text.
                /// </summary>
                public override string Value { get { return owner.SpokenValue; } }
                /// <summary>
                /// For example, AccessibleName "Position" with SpokenValue "1:05" gives "Position,
                /// 1:05".
                /// </summary>
                public override string Name { get { return owner.AccessibleName + ", " + owner.SpokenValue; } }
            }
        }


        /// <summary>
        /// A dialog showing update progress. It cannot be closed until Fail enables the Close
        /// button and the control box.
        /// </summary>
        private sealed class UpdateProgressForm : Form
        {
            private readonly AnnouncementLabel message = new AnnouncementLabel();
            private readonly ProgressBar bar = new ProgressBar();
            private readonly Button close = new Button();
            internal UpdateProgressForm(string version)
            {
                Text = "Updating Clippie to " + version;
                AccessibleName = Text;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ControlBox = false;
                ClientSize = new System.Drawing.Size(500, 130);
                message.Dock = DockStyle.Top;
                message.Height = 55;
                message.Padding = new Padding(12);
                message.Text = "Preparing update...";
                message.AccessibleRole = AccessibleRole.Alert;
                bar.Dock = DockStyle.Top;
                bar.Height = 28;
                bar.Minimum = 0;
                bar.Maximum = 100;
                bar.AccessibleName = "Update progress";
                close.Text = "Close";
                close.AutoSize = true;
                close.Enabled = false;
                close.Dock = DockStyle.Bottom;
                // The last control added is docked first, so the message sits at the top, the bar
                // sits below it, and Close is at the bottom.
                close.Click += (s, e) => Close();
                Controls.Add(close);
                Controls.Add(bar);
                Controls.Add(message);
            }
            internal void SetProgress(int value, string text)
            {
                if (IsDisposed) return;
                // BeginInvoke queues the same call onto the UI thread and returns at once, without
                // waiting.
                if (InvokeRequired) { BeginInvoke(new Action<int, string>(SetProgress), value, text); return; }
                // Clamps the value to the bar's range, so 150 becomes 100 and -5 becomes 0.
                bar.Value = Math.Max(0, Math.Min(100, value));
                bar.AccessibleName = "Update progress, " + bar.Value + " percent";
                message.Announce(text);
            }
            /// <summary>
            /// Updates only the bar on each call. It sets the message text just once when it
            /// differs, and does not use Announce, so repeated download updates are not spoken each
            /// time.
            /// </summary>
            internal void SetDownloadProgress(int value)
            {
                if (IsDisposed) return;
                if (InvokeRequired) { BeginInvoke(new Action<int>(SetDownloadProgress), value); return; }
                bar.Value = Math.Max(0, Math.Min(100, value));
                bar.AccessibleName = "Update download progress";
                if (message.Text != "Downloading update...")
                {
                    message.Text = "Downloading update...";
                    message.AccessibleName = "Downloading update";
                }
            }
            internal void Fail(string text)
            {
                if (IsDisposed) return;
                if (InvokeRequired) { BeginInvoke(new Action<string>(Fail), text); return; }
                // Resets the bar to 0 and announces the failure text.
                SetProgress(0, text);
                close.Enabled = true;
                ControlBox = true;
            }
        }

        /// <summary>
        /// Copies audio and sort metadata between the local and cloud library roots of one slug, or
        /// of every slug. The push flag picks the direction: LibraryRoot gets !push for the source
        /// and push for the destination, so the two roots swap when the direction changes.
        /// </summary>
        private void PortLibrary(bool push, string selected)
        {
            // "All slugs" makes each *.env file in instancesDirectory count as one slug, named by
            // its file name without the extension.
            if (selected == "All slugs")
            {
                StartOperation((push ? "Pushing all libraries" : "Pulling all libraries") + " from ClippieCloud.", "Library port failed; previous cloud library is unchanged");
                // A background thread keeps the file work off the UI thread, and IsBackground
                // stops it from keeping the process alive on exit.
                new Thread(delegate(object state)
                {
                    int added = 0; int already = 0; int renamed = 0;
                    try
                    {
                        foreach (string file in Directory.GetFiles(instancesDirectory, "*.env"))
                        {
                            string sourceSlug = Path.GetFileNameWithoutExtension(file);
                            string sourceRoot = LibraryRoot(sourceSlug, !push); string destinationRoot = LibraryRoot(sourceSlug, push);
                            Directory.CreateDirectory(Path.Combine(destinationRoot, "clips"));
                            Directory.CreateDirectory(Path.Combine(destinationRoot, "recordings"));
                            foreach (string source in AudioFiles(sourceRoot))
                            {
                                // The bucket is the source file's parent folder name. For example,
                                // ".../clips/a.wav" goes into the destination's "clips" folder.
                                string bucket = new DirectoryInfo(Path.GetDirectoryName(source)).Name;
                                string destinationFolder = Path.Combine(destinationRoot, bucket);
                                Directory.CreateDirectory(destinationFolder);
                                string destination = Path.Combine(destinationFolder, Path.GetFileName(source));
                                // When identical audio already exists in the destination, it is
                                // either renamed to the source's name or counted as already
                                // present, and nothing is copied.
                                string sameDestination = FindIdenticalAudio(destinationRoot, source);
                                if (sameDestination != null)
                                {
                                    // The same recording may already exist on the
                                    // other side under an older filename. Rename it
                                    // to match instead of saving it twice.
                                    if (! string.Equals(Path.GetFileName(sameDestination), Path.GetFileName(source), StringComparison.OrdinalIgnoreCase)
                                        && ! File.Exists(destination))
                                    {
                                        // The rename happens only when the names differ and the
                                        // source's name is still free in that folder.
                                        File.Move(sameDestination, destination);
                                        renamed++;
                                    }
                                    else already++;
                                }
                                else
                                {
                                    // When the name is taken by different audio, the file is
                                    // copied under a name from UniqueDestination instead. Copy is
                                    // called with overwrite false.
                                    string copyTarget = File.Exists(destination)
                                        ? UniqueDestination(destinationFolder, Path.GetFileName(source))
                                        : destination;
                                    File.Copy(source, copyTarget, false);
                                    added++;
                                }
                            }
                            // The sort and slot files are copied with overwrite set, so the
                            // source's versions replace the destination's.
                            foreach (string metadata in new[] { ".clippie-sort", ".clippie-slots.txt" })
                            {
                                string metadataFile = Path.Combine(sourceRoot, metadata);
                                if (File.Exists(metadataFile)) File.Copy(metadataFile, Path.Combine(destinationRoot, metadata), true);
                            }
                        }
                        // The counts are reported on the UI thread after the library list is
                        // refreshed. An exception stops the loop where it happens, and files
                        // already copied or renamed stay where they are.
                        BeginInvoke(new Action(delegate { RefreshLibrary(); AnnounceManager((push ? "Push all" : "Pull all") + " complete: " + added + " added, " + already + " already present, " + renamed + " renamed to match."); }));
                    }
                    catch (Exception error) { BeginInvoke(new Action(delegate { AnnounceManager((push ? "Push all" : "Pull all") + " failed: " + error.Message); })); }
                }) { IsBackground = true }.Start();
                // Stops here, so the single-slug path below does not run as well.
                return;
            }
            // Any value other than "All slugs" is used as the slug directly.
            string slug = selected;
            StartOperation((push ? "Pushing selected library to ClippieCloud." : "Pulling selected library from ClippieCloud."), "Library port failed; previous library is unchanged");
            new Thread(delegate(object state)
            {
                int added = 0; int already = 0; int renamed = 0;
                try
                {
                    string sourceRoot = LibraryRoot(slug, !push); string destinationRoot = LibraryRoot(slug, push);
                    Directory.CreateDirectory(Path.Combine(destinationRoot, "clips"));
                    Directory.CreateDirectory(Path.Combine(destinationRoot, "recordings"));
                    // The single-slug path also creates a bookmarks folder in the destination.
                    Directory.CreateDirectory(Path.Combine(destinationRoot, "bookmarks"));
                    foreach (string source in AudioFiles(sourceRoot))
                    {
                        string bucket = new DirectoryInfo(Path.GetDirectoryName(source)).Name;
                        string destinationFolder = Path.Combine(destinationRoot, bucket);
                        Directory.CreateDirectory(destinationFolder);
                        string destination = Path.Combine(destinationFolder, Path.GetFileName(source));
                        string sameDestination = FindIdenticalAudio(destinationRoot, source);
                        if (sameDestination != null)
                        {
                            if (! string.Equals(Path.GetFileName(sameDestination), Path.GetFileName(source), StringComparison.OrdinalIgnoreCase)
                                && ! File.Exists(destination))
                            {
                                File.Move(sameDestination, destination);
                                renamed++;
                            }
                            else already++;
                        }
                        else
                        {
                            // Same rule as above: copy under a unique name when the name is taken,
                            // and never overwrite.
                            string copyTarget = File.Exists(destination) ? UniqueDestination(destinationFolder, Path.GetFileName(source)) : destination; File.Copy(source, copyTarget, false); added++;
                        }
                    }
                    foreach (string metadata in new[] { ".clippie-sort", ".clippie-slots.txt" })
                    {
                        string metadataFile = Path.Combine(sourceRoot, metadata);
                        if (File.Exists(metadataFile)) File.Copy(metadataFile, Path.Combine(destinationRoot, metadata), true);
                    }
                    // The report names the slug, and is sent only after the sort and slot files
                    // are copied.
                    BeginInvoke(new Action(delegate { RefreshLibrary(); AnnounceManager((push ? "Push " : "Pull ") + slug + " complete: " + added + " added, " + already + " already present, " + renamed + " renamed."); }));
                }
                catch (Exception error) { BeginInvoke(new Action(delegate { AnnounceManager((push ? "Push " : "Pull ") + slug + " failed: " + error.Message); })); }
            }) { IsBackground = true }.Start();
        }
    }
}
