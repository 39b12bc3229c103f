/*
 * Builds the Manager window's controls in code and wires them to the form's methods. The menu bar
 * and the buttons on the Setup, Servers, Recordings and Logs pages reach those methods through
 * small delegates, most of them via Wire. RefreshServerStatuses and RefreshChannels raise
 * refreshingStatuses while they rewrite list items, and the selection handlers set up here ignore
 * changes made during that time. CheckForUpdates downloads the update manifest on a thread-pool
 * thread and hands the result back to the UI thread with BeginInvoke. BuildInterface has to run
 * before the form loads, because the shortcut list is first filled from a Load handler it
 * attaches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Fentera.ClippieCom
{
    internal sealed partial class ManagerForm : Form
    {
        /// <summary>
        /// The channel file's text as last shown, so the list is only rebuilt when it changes.
        /// </summary>
        private string channelsContent;

        /// <summary>
        /// Places the form's control fields on the pages and attaches their handlers. Each call
        /// appends menu items and rows again, so it is meant to run once per form.
        /// </summary>
        private void BuildInterface()
        {
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            // Shows and selects the Setup page before NewServer runs, so the editor it prepares is
            // in view even if that page was hidden from the View menu.
            file.DropDownItems.Add("&New server", null, delegate { SetTabVisible(setupPage, true); tabs.SelectedTab = setupPage; NewServer(); });
            file.DropDownItems.Add("E&xit", null, delegate { exitRequested = true; Close(); });
            ToolStripMenuItem serverMenu = new ToolStripMenuItem("&Servers");
            serverMenu.DropDownItems.Add("Start &all", null, delegate { StartAllServers(); });
            serverMenu.DropDownItems.Add("St&op all", null, delegate { StopAllServers(); });
            ToolStripMenuItem control = new ToolStripMenuItem("&Control");
            ToolStripMenuItem controlInstance = new ToolStripMenuItem("Control &instance");
            // The list of instances is rebuilt each time the Control menu opens.
            control.DropDownOpening += delegate { PopulateControlInstanceMenu(controlInstance); };
            // Also filled once here, so the submenu already has entries before the Control menu
            // first opens.
            PopulateControlInstanceMenu(controlInstance);
            control.DropDownItems.Add(controlInstance);
            control.DropDownItems.Add("&Start or stop control instance", null, delegate { ToggleControlInstance(); });
            control.DropDownItems.Add("&Restart control instance", null, delegate { RestartControlInstance(); });
            control.DropDownItems.Add("&Open control instance folder", null, delegate { OpenControlInstanceFolder(); });
            // The second argument gives the seek direction: -1 moves back and 1 moves forward.
            control.DropDownItems.Add(BuildSeekMenu("Rewind", -1));
            control.DropDownItems.Add(BuildSeekMenu("Fast forward", 1));
            ToolStripMenuItem cloud = new ToolStripMenuItem("Cl&oud");
            cloud.DropDownItems.Add("&Push selected library to cloud", null, delegate { PortLibrary(true, SelectedLibrarySlug()); });
            cloud.DropDownItems.Add("P&ull selected library from cloud", null, delegate { PortLibrary(false, SelectedLibrarySlug()); });
            // The two whole-collection items pass the literal "All slugs" to PortLibrary where the
            // others pass the selected library's slug.
            cloud.DropDownItems.Add("Push &all libraries to cloud", null, delegate { PortLibrary(true, "All slugs"); });
            cloud.DropDownItems.Add("Pull all &libraries from cloud", null, delegate { PortLibrary(false, "All slugs"); });
            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            AddTabVisibilityItem(view, setupPage, "Setup");
            AddTabVisibilityItem(view, serversPage, "Servers");
            AddTabVisibilityItem(view, libraryPage, "Recordings");
            AddTabVisibilityItem(view, logsPage, "Logs");
            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add("&Version information", null, delegate { OpenTextFile("COMMERCIAL_VERSION.txt", "Version information"); });
            // true marks a manual check, so an up-to-date or failed result also appears in a
            // message box and not only on the status line.
            help.DropDownItems.Add("&Check for updates", null, delegate { CheckForUpdates(true); });
            mainMenu.Items.AddRange(new ToolStripItem[] { file, serverMenu, control, cloud, view, help });
            mainMenu.AccessibleName = "Main menu";

            // Setup: the server editor, the license, the Manager's settings and the cloud folder.
            TableLayoutPanel setup = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };
            // Column 0 sizes to the widest label and column 1 takes the remaining width. Because
            // AddRow adds two cells per call, each row holds a label in column 0 and its control
            // in column 1.
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddHeading(setup, "Server");
            AddRow(setup, "Instance name", instanceName);
            AddRow(setup, "Host", host);
            AddRow(setup, "TCP port", tcp);
            AddRow(setup, "UDP port", udp);
            AddRow(setup, "Encrypted connection", encrypted);
            AddRow(setup, "Bot account username", username);
            AddRow(setup, "Bot account password", password);
            AddRow(setup, "Channel path", channelPath);
            channels.Height = 90;
            // Copies the picked channel's path into the Channel path box. This is skipped while
            // RefreshChannels rebuilds and reselects the list, so a rebuild does not overwrite a
            // path the user typed.
            channels.SelectedIndexChanged += delegate { ChannelItem item = channels.SelectedItem as ChannelItem; if (item != null && !refreshingStatuses) channelPath.Text = item.Path; };
            AddRow(setup, "Channels on the server", channels);
            AddRow(setup, "Channel password", channelPassword);
            AddRow(setup, "Nickname", nickname);
            AddRow(setup, "Authorized users", authorized);
            AddRow(setup, "Excluded display names", excluded);
            AddRow(setup, "Direct messages only", directOnly);
            AddRow(setup, "Start automatically when the Manager opens", autoStart);
            AddRow(setup, "Start the rolling buffer automatically", autoBuffer);
            // The buffer length is held to 1 through 120 minutes.
            bufferMinutes.Minimum = 1;
            bufferMinutes.Maximum = 120;
            AddRow(setup, "Buffer minutes", bufferMinutes);
            audioFormat.DropDownStyle = ComboBoxStyle.DropDownList;
            audioFormat.Items.AddRange(new object[] { "mp3", "wav" });
            AddRow(setup, "Saved audio format", audioFormat);
            AddButtons(setup, Wire(new Button(), "Save server", SaveServer), Wire(new Button(), "New server", NewServer));
            AddHeading(setup, "License");
            requestCode.ReadOnly = true;
            AddRow(setup, "Request code", requestCode);
            AddRow(setup, "License key", licenseKey);
            AddButtons(setup, Wire(activateLicenseButton, "Activate license", ActivateLicense));
            licenseStatus.AutoSize = true;
            AddRow(setup, "License status", licenseStatus);
            AddHeading(setup, "Manager settings");
            AddRow(setup, "Run at startup", runAtStartup);
            AddRow(setup, "Start in the tray", startInTray);
            AddRow(setup, "Minimize to the tray", minimizeToTray);
            AddRow(setup, "Play a note when an instance is selected", instanceSelectionNotes);
            AddRow(setup, "Small seek step in seconds", seekSmallSeconds);
            AddRow(setup, "Large seek step in seconds", seekLargeSeconds);
            // Read-only, so the combination is never typed as text. CaptureHotkey reads it from
            // KeyDown instead.
            hotkeyText.ReadOnly = true;
            hotkeyText.KeyDown += CaptureHotkey;
            hotkeyText.AccessibleDescription = "Press the new key combination.";
            AddRow(setup, "Show or hide hotkey", hotkeyText);
            ListBox shortcuts = new ListBox { Height = 160, AccessibleDescription = "Select an action, then press its new key combination." };
            // Rebuilds one row per entry of ShortcutActions, in its order, so a row's index is
            // also that action's index in ShortcutActions. The selected index is kept across the
            // rebuild so the user stays on the same row.
            Action listShortcuts = delegate
            {
                int selected = shortcuts.SelectedIndex;
                shortcuts.BeginUpdate();
                shortcuts.Items.Clear();
                foreach (KeyValuePair<string, string> action in ShortcutActions)
                {
                    Keys assigned;
                    // When no shortcut is saved, TryGetValue leaves assigned at Keys.None, and
                    // ShortcutDisplay receives that.
                    actionShortcuts.TryGetValue(action.Key, out assigned);
                    shortcuts.Items.Add(action.Value + ": " + ShortcutDisplay(assigned));
                }
                // On the first fill the saved index is -1, which leaves no row selected.
                shortcuts.SelectedIndex = selected;
                shortcuts.EndUpdate();
            };
            // The list is filled once the saved shortcuts are loaded, as the window opens.
            Load += delegate { listShortcuts(); };
            shortcuts.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Arrow keys and letters keep moving through the list. A combination with a
                // modifier, or a function key, becomes the selected action's shortcut.
                bool function = e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F24;
                // Nothing happens without a selected row, and bare Ctrl, Shift or Alt (Keys.Menu)
                // presses are ignored, so holding Ctrl before R does not assign Ctrl alone. Down
                // or a letter with no modifier returns here and moves through the list.
                // Ctrl+Shift+R or F5 alone goes on to be assigned.
                if (shortcuts.SelectedIndex < 0 || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || (e.Modifiers == Keys.None && !function)) return;
                // Valid because the rows were added in ShortcutActions order.
                string action = ShortcutActions[shortcuts.SelectedIndex].Key;
                if (action == "ManagerToggle")
                {
                    // The Manager's show-or-hide action goes through CaptureHotkey, which sets
                    // hotkeyModifiers and hotkeyKey. The stored value is rebuilt from those
                    // fields, so the list entry and the hotkey box agree.
                    CaptureHotkey(sender, e);
                    actionShortcuts[action] = ModifiersToKeys(hotkeyModifiers) | hotkeyKey;
                }
                else actionShortcuts[action] = e.KeyData;
                e.Handled = true;
                // Stops the same press from also moving the selection or reaching the list as a
                // character.
                e.SuppressKeyPress = true;
                listShortcuts();
                // After the rebuild, Text is the selected row's text, such as the action name
                // followed by its new combination. The change lives only in actionShortcuts until
                // Save settings.
                SetStatus(shortcuts.Text + ". Choose Save settings to keep it.");
            };
            AddRow(setup, "Shortcuts", shortcuts);
            AddButtons(setup, Wire(new Button(), "Save settings", delegate
            {
                // Registers the combination captured in the hotkey box, then copies it into
                // actionShortcuts so that a change made in the box also reaches the list and the
                // saved settings.
                RegisterCurrentHotkey();
                actionShortcuts["ManagerToggle"] = ModifiersToKeys(hotkeyModifiers) | hotkeyKey;
                SaveManagerSettings();
                listShortcuts();
                SetStatus("Manager settings saved.");
            }));
            AddHeading(setup, "Cloud recordings");
            AddRow(setup, "Cloud folder", cloudPath);
            AddButtons(setup, Wire(new Button(), "Browse...", BrowseCloud), Wire(new Button(), "Save cloud folder", SaveCloud));
            setupPage.Controls.Add(setup);

            // Servers
            servers.Dock = DockStyle.Fill;
            servers.AccessibleName = "Configured servers";
            // Replacing an item in RefreshServerStatuses can raise this event. The flag keeps that
            // from reloading the Setup form or starting a second refresh.
            servers.SelectedIndexChanged += delegate { if (!refreshingStatuses) { LoadSelectedServer(); RefreshServerStatuses(); } };
            FlowLayoutPanel serverButtons = Buttons(
                Wire(startButton, "Start", delegate { string slug = SelectedSlug(); if (slug != null && IsInstanceRunning(slug)) StopServer(); else StartServer(); RefreshServerStatuses(); }),
                Wire(restartButton, "Restart", delegate { string slug = SelectedSlug(); if (slug == null) return; if (IsInstanceRunning(slug)) StopServer(slug); StartServer(slug, false); RefreshServerStatuses(); }),
                Wire(new Button(), "Remove", RemoveServer),
                Wire(new Button(), "Start all", StartAllServers),
                Wire(new Button(), "Stop all", StopAllServers),
                Wire(updateButton, "Check for updates", delegate { CheckForUpdates(true); }));
            serverButtons.Dock = DockStyle.Top;
            serverStatus.Dock = DockStyle.Bottom;
            serverStatus.Height = 40;
            serverStatus.AccessibleName = "Server status";
            // WinForms docks in reverse order of addition. The buttons and status take the top and
            // bottom edges, and servers, added first, fills what is left.
            serversPage.Controls.AddRange(new Control[] { servers, serverButtons, serverStatus });

            // Recordings
            libraryLocation.Items.AddRange(new object[] { "Local", "Cloud" });
            librarySort.Items.AddRange(new object[] { "Date, newest first", "Alphabetical", "Custom slot order" });
            FlowLayoutPanel libraryChoices = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (KeyValuePair<string, ComboBox> choice in new Dictionary<string, ComboBox> { { "Server", libraryInstance }, { "Location", libraryLocation }, { "Sort", librarySort } })
            {
                choice.Value.DropDownStyle = ComboBoxStyle.DropDownList;
                // Gives accessible names such as "Recordings server" and "Recordings sort".
                choice.Value.AccessibleName = "Recordings " + choice.Key.ToLowerInvariant();
                choice.Value.Width = 200;
                libraryChoices.Controls.Add(new Label { Text = choice.Key, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
                libraryChoices.Controls.Add(choice.Value);
            }
            // The first choices are set before the change handlers below are attached, so building
            // the page neither refreshes the library nor saves a sort.
            libraryLocation.SelectedIndex = 0;
            librarySort.SelectedIndex = 0;
            libraryInstance.SelectedIndexChanged += delegate { RefreshLibrary(); };
            libraryLocation.SelectedIndexChanged += delegate { RefreshLibrary(); };
            // The new sort is saved before the list is read again in that order.
            librarySort.SelectedIndexChanged += delegate { SaveLibrarySort(); RefreshLibrary(); };
            libraryFiles.Dock = DockStyle.Fill;
            libraryFiles.View = View.Details;
            libraryFiles.FullRowSelect = true;
            libraryFiles.MultiSelect = false;
            libraryFiles.HideSelection = false;
            libraryFiles.AccessibleName = "Recordings";
            foreach (string column in new[] { "Slot", "Name", "Folder", "Duration", "Modified", "Size" })
                libraryFiles.Columns.Add(column, column == "Name" ? 260 : 110);
            FlowLayoutPanel libraryButtons = Buttons(
                Wire(new Button(), "Play on server", PlaySelectedOnServer),
                Wire(new Button(), "Play locally", PlaySelectedLocally),
                Wire(new Button(), "Play from here", delegate { PlayFromSelectedOnServer(false); }),
                Wire(new Button(), "Shuffle from here", delegate { PlayFromSelectedOnServer(true); }),
                Wire(new Button(), "Play all", delegate { PlayAllForLibraryInstance(false); }),
                Wire(new Button(), "Shuffle all", delegate { PlayAllForLibraryInstance(true); }),
                Wire(new Button(), "Move to slot", MoveSelectedToSlot),
                Wire(new Button(), "Rename", RenameSelectedRecording),
                Wire(new Button(), "Delete", DeleteSelectedRecording),
                Wire(new Button(), "Push to cloud", delegate { TransferSelectedRecording(true); }),
                Wire(new Button(), "Pull from cloud", delegate { TransferSelectedRecording(false); }),
                Wire(new Button(), "Open folder", OpenLibraryFolder));
            libraryButtons.Dock = DockStyle.Bottom;
            playbackStatus.Dock = DockStyle.Bottom;
            playbackStatus.Height = 24;
            playbackStatus.Text = "Server playback: stopped";
            playbackStatus.AccessibleName = "Server playback status";
            playbackPosition.Dock = DockStyle.Bottom;
            playbackPosition.Minimum = 0;
            // The slider runs from 0 to 1000 with a tick every 100, ten ticks along its length.
            playbackPosition.Maximum = 1000;
            playbackPosition.TickFrequency = 100;
            playbackPosition.Enabled = false;
            playbackPosition.AccessibleName = "Playback position";
            // ValueChanged fires for Value set from code as well as for moves by the user, so each
            // such assignment also reaches SeekToSlider.
            playbackPosition.ValueChanged += delegate { SeekToSlider(); };
            playbackPosition.KeyDown += PlaybackPositionKeyDown;
            // Bottom-docked controls added later take the outer edge. The position slider sits at
            // the very bottom, the playback status above it and the buttons above that, while
            // libraryFiles fills the middle.
            libraryPage.Controls.AddRange(new Control[] { libraryFiles, libraryChoices, libraryButtons, playbackStatus, playbackPosition });

            // Logs
            logServer.Dock = DockStyle.Top;
            logServer.DropDownStyle = ComboBoxStyle.DropDownList;
            logServer.AccessibleName = "Log server";
            logServer.SelectedIndexChanged += delegate { RefreshLog(); };
            logText.Dock = DockStyle.Fill;
            logText.Multiline = true;
            logText.ReadOnly = true;
            logText.ScrollBars = ScrollBars.Both;
            logText.WordWrap = false;
            logText.AccessibleName = "Server log";
            logsPage.Controls.AddRange(new Control[] { logText, logServer });

            tabs.Dock = DockStyle.Fill;
            tabs.AccessibleName = "Manager pages";
            // The recordings list is read again whenever its page is shown, so new clips appear.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedTab == libraryPage) RefreshLibrary(); };
            tabs.TabPages.AddRange(new[] { setupPage, serversPage, libraryPage, logsPage });
            status.Dock = DockStyle.Bottom;
            status.Height = 22;
            status.AccessibleName = "Status";
            announcementStatus.Dock = DockStyle.Bottom;
            announcementStatus.Height = 22;
            // The status bar role marks the label's text as status information for assistive
            // technology.
            announcementStatus.AccessibleRole = AccessibleRole.StatusBar;
            mainMenu.Dock = DockStyle.Top;
            MainMenuStrip = mainMenu;
            // tabs is added first, so it fills the space left by the menu at the top and the two
            // status labels at the bottom. announcementStatus, added after status, sits below it.
            Controls.AddRange(new Control[] { tabs, status, announcementStatus, mainMenu });
        }

        private static void AddHeading(TableLayoutPanel table, string text)
        {
            // The heading spans both columns, so the following AddRow starts a new row with its
            // label in column 0.
            Label heading = new Label { Text = text, AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), Padding = new Padding(0, 10, 0, 4) };
            table.Controls.Add(heading);
            table.SetColumnSpan(heading, 2);
        }

        /// <summary>
        /// Adds a labelled row. The label also becomes the control's accessible name; a check box
        /// carries the text itself.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            control.AccessibleName = label;
            // A check box carries the label as its own text. An empty Label fills column 0 so the
            // next rows stay paired, which puts "Direct messages only" in column 1 beside a blank
            // cell.
            if (control is CheckBox)
            {
                control.Text = label;
                ((CheckBox)control).AutoSize = true;
                table.Controls.Add(new Label());
            }
            else
            {
                table.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
                // Labels such as the license status keep their own auto size. Other controls
                // stretch across column 1 as the window widens.
                if (!(control is Label)) control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            table.Controls.Add(control);
        }

        private static void AddButtons(TableLayoutPanel table, params Button[] buttons)
        {
            FlowLayoutPanel row = Buttons(buttons);
            table.Controls.Add(row);
            table.SetColumnSpan(row, 2);
        }

        private static FlowLayoutPanel Buttons(params Button[] buttons)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.AddRange(buttons);
            return row;
        }

        /// <summary>
        /// Returns the same button, so calls can be nested in a button row and fields such as
        /// startButton keep their references. The accessible name matches the visible text.
        /// </summary>
        private static Button Wire(Button button, string text, Action action)
        {
            button.Text = text;
            button.AccessibleName = text;
            button.AutoSize = true;
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Appends the running state to each server's text, for example "Studio" becomes "Studio,
        /// running", then relabels the Start button for the selected server.
        /// </summary>
        private void RefreshServerStatuses()
        {
            // The flag keeps the list's selection handler from reloading the Setup form while
            // items are repainted.
            refreshingStatuses = true;
            try
            {
                for (int index = 0; index < servers.Items.Count; index++)
                {
                    InstanceItem item = (InstanceItem)servers.Items[index];
                    string display = item.Text + (IsInstanceRunning(item.Slug) ? ", running" : ", stopped");
                    // Items whose text has not changed are left alone, so an unchanged list raises
                    // no events.
                    if (display == item.Display) continue;
                    item.Display = display;
                    // Putting the item back in its slot makes the list redraw that entry with its
                    // new Display.
                    servers.Items[index] = item;
                }
            }
            finally { refreshingStatuses = false; }
            string slug = SelectedSlug();
            // With no selection the button reads "Start", and its accessible name becomes "Start
            // selected server" or "Stop selected server".
            startButton.Text = slug != null && IsInstanceRunning(slug) ? "Stop" : "Start";
            startButton.AccessibleName = startButton.Text + " selected server";
        }

        /// <summary>
        /// Reads the channel list that the current instance's bot writes into its saved folder, and
        /// rebuilds the Channels box only when the text differs from channelsContent.
        /// </summary>
        private void RefreshChannels()
        {
            // The running bot lists the server's channels in its saved folder, one a line: id,
            // name and path separated by tabs.
            string content = "";
            try
            {
                // With no current slug, or no file yet, content stays empty, so an earlier list is
                // cleared.
                string file = currentSlug == null ? null : Path.Combine(LibraryRoot(currentSlug, false), ".clippie-manager-channels");
                if (file != null && File.Exists(file)) content = File.ReadAllText(file, Encoding.UTF8);
            }
            catch (IOException) { return; }
            // An unchanged file keeps the current items, selection and scroll position.
            if (content == channelsContent) return;
            channelsContent = content;
            ChannelItem selected = channels.SelectedItem as ChannelItem;
            refreshingStatuses = true;
            channels.BeginUpdate();
            channels.Items.Clear();
            // Splitting on both CR and LF with empty entries removed accepts CRLF and LF files and
            // skips blank lines.
            foreach (string line in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                int id;
                // Lines with fewer than three tab-separated fields, or a non-numeric id, are
                // skipped, and fields past the third are ignored. "12\tLobby\t/Lobby/" gives id
                // 12, name Lobby and path /Lobby/.
                if (parts.Length < 3 || !int.TryParse(parts[0], out id)) continue;
                ChannelItem item = new ChannelItem(id, parts[1], parts[2]);
                channels.Items.Add(item);
                // The items are new objects, so the earlier selection is found again by id. The
                // flag keeps this reselection from rewriting Channel path.
                if (selected != null && selected.Id == id) channels.SelectedItem = item;
            }
            channels.EndUpdate();
            refreshingStatuses = false;
        }

        private void CheckForUpdates(bool manual)
        {
            SetStatus("Checking for updates...");
            // The download runs off the UI thread, so the window stays responsive. Its outcome
            // comes back through BeginInvoke, because message boxes and labels must be used on the
            // UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, string> manifest = null;
                string failure = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("User-Agent", "ClippieCom-Manager/" + CurrentVersion);
                        manifest = ParseKeyValues(client.DownloadString(UpdateManifestUrl));
                    }
                }
                catch (Exception error) { failure = error.Message; }
                BeginInvoke(new Action(delegate
                {
                    Version latest = null;
                    // A missing VERSION key falls back to "", which fails to parse and becomes the
                    // failure text.
                    if (failure == null && !Version.TryParse(Get(manifest, "VERSION", ""), out latest)) failure = "the update information has no valid version.";
                    // Version compares part by part as numbers, so 1.10.0 counts as newer than
                    // 1.9.0, where a text comparison would say otherwise.
                    if (failure == null && latest > new Version(CurrentVersion))
                    {
                        SetStatus("ClippieCom " + latest + " is available.");
                        if (MessageBox.Show(this, "ClippieCom " + latest + " is available. You have " + CurrentVersion + ". Install it now?", "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            DownloadAndInstallUpdate(Get(manifest, "URL", ""), Get(manifest, "SHA256", ""), Get(manifest, "VERSION", ""), string.Join(",", ConfiguredInstances().Where(item => IsInstanceRunning(item.Slug)).Select(item => item.Slug)));
                        // Returns whether the user answers Yes or No, so an offered update never
                        // also reports "up to date".
                        return;
                    }
                    string message = failure == null ? "ClippieCom " + CurrentVersion + " is up to date." : "Could not check for updates: " + failure;
                    SetStatus(message);
                    // An automatic check only updates the status line. A manual one also shows the
                    // result in a box.
                    if (manual) MessageBox.Show(this, message, "Check for updates");
                }));
            });
        }

        /// <summary>
        /// Announces a background operation as it starts. The worker announces its own outcome,
        /// failure included, so the note of what stays unchanged on failure is not shown.
        /// </summary>
        private void StartOperation(string message, string unchangedOnFailure)
        {
            AnnounceManager(message);
        }
    }
}
