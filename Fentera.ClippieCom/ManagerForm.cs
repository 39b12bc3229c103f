/*
 * Runs the manager window: it lives in the tray, toggles on a global hotkey and turns keyboard
 * shortcuts into commands addressed to an instance slug. The constructor sets the order: it builds
 * the controls, loads manager.ini into them, registers the hotkey, loads the instances and then
 * checks the license. After that, two timers poll logs, statuses and playback. All shortcuts live
 * in one dictionary keyed by action name; it starts with defaults plus generated slot entries, is
 * overridden from manager.ini and is written back by SaveManagerSettings. The license state comes
 * from an RSA signature check over a device code built from the machine and user names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fentera.ClippieCom
{
    internal sealed partial class ManagerForm : Form
    {
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, int key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
        [DllImport("user32.dll")] private static extern void NotifyWinEvent(uint eventId, IntPtr hwnd, int objectId, int childId);
        /// <summary>
        /// Identifies this form's one global hotkey; WndProc, RegisterHotKey and UnregisterHotKey
        /// must all use the same id.
        /// </summary>
        private const int HotkeyId = 0x434C;
        private const string CurrentVersion = "2.0.4";
        private const string UpdateManifestUrl = "https://updates.example/clippiecom/version.txt";
        /// <summary>
        /// Absolute directory of the running program; the config and license paths and the startup
        /// registry entry are all built from it.
        /// </summary>
        private readonly string root;
        private readonly string instancesDirectory;
        private readonly TabControl tabs = new TabControl();
        private readonly MenuStrip mainMenu = new MenuStrip();
        private readonly TabPage setupPage = new TabPage("Setup");
        private readonly TabPage serversPage = new TabPage("Servers");
        private readonly TabPage logsPage = new TabPage("Logs");
        private readonly TabPage libraryPage = new TabPage("Recordings");
        private readonly ListBox servers = new ListBox();
        private readonly ListBox channels = new ListBox();
        private readonly ComboBox logServer = new ComboBox();
        private readonly TextBox logText = new TextBox();
        private readonly TextBox requestCode = new TextBox();
        private readonly TextBox licenseKey = new TextBox();
        private readonly Button activateLicenseButton = new Button();
        private readonly Label licenseStatus = new Label();
        private readonly Label status = new Label();
        private readonly Label serverStatus = new Label();
        private readonly TimeTrackBar playbackPosition = new TimeTrackBar();
        private readonly TextBox instanceName = new TextBox();
        private readonly TextBox host = new TextBox();
        private readonly NumericUpDown tcp = PortControl(10335), udp = PortControl(10335);
        private readonly CheckBox encrypted = new CheckBox();
        private readonly TextBox username = new TextBox();
        private readonly TextBox password = PasswordControl();
        private readonly TextBox channelPath = new TextBox();
        private readonly TextBox channelPassword = PasswordControl();
        private readonly TextBox nickname = new TextBox();
        private readonly TextBox authorized = new TextBox();
        private readonly TextBox excluded = new TextBox();
        private readonly CheckBox directOnly = new CheckBox();
        private readonly CheckBox autoStart = new CheckBox();
        private readonly CheckBox autoBuffer = new CheckBox();
        private readonly CheckBox runAtStartup = new CheckBox();
        private readonly CheckBox startInTray = new CheckBox();
        private readonly CheckBox minimizeToTray = new CheckBox();
        private readonly CheckBox instanceSelectionNotes = new CheckBox();
        private readonly NumericUpDown seekSmallSeconds = new NumericUpDown();
        private readonly NumericUpDown seekLargeSeconds = new NumericUpDown();
        private readonly TextBox hotkeyText = new TextBox();
        private readonly NumericUpDown bufferMinutes = new NumericUpDown();
        private readonly ComboBox audioFormat = new ComboBox();
        private readonly TextBox cloudPath = new TextBox();
        private readonly Button startButton = new Button();
        private readonly Button restartButton = new Button();
        private readonly Button updateButton = new Button();
        private readonly Timer logTimer = new Timer();
        private readonly Timer playbackTimer = new Timer();
        private readonly NotifyIcon trayIcon = new NotifyIcon();
        private readonly ComboBox libraryInstance = new ComboBox();
        private readonly ComboBox libraryLocation = new ComboBox();
        private readonly ComboBox librarySort = new ComboBox();
        private readonly ListView libraryFiles = new ListView();
        /// <summary>
        /// Keyed case-insensitively, so paths that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, string> durationCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Label playbackStatus = new Label();
        private readonly AnnouncementLabel announcementStatus = new AnnouncementLabel();
        private double currentPlaybackSeconds;
        private double currentPlaybackDuration;
        private bool updatingPlaybackPosition;
        /// <summary>
        /// Current page of the play and move slots; slot number = libraryPageIndex * 10 + key
        /// index, so page 2 with the fourth slot key gives slot 23.
        /// </summary>
        private int libraryPageIndex;
        /// <summary>
        /// Kept apart from libraryPageIndex so delete slots page on their own shortcuts and never
        /// follow the play/move page.
        /// </summary>
        private int deleteSlotPageIndex;
        private string controlSlug;
        /// <summary>
        /// Defaults for every named action. LoadManagerSettings overrides them by name from
        /// manager.ini, and the constructor adds thirty slot entries on top.
        /// </summary>
        private readonly Dictionary<string, Keys> actionShortcuts = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            { "ManagerToggle", Keys.Control | Keys.Alt | Keys.Shift | Keys.C },
            { "Clip", Keys.Alt | Keys.C },
            { "ClipDuration", Keys.Alt | Keys.Shift | Keys.C },
            { "RecordToggle", Keys.Alt | Keys.R },
            { "PauseToggle", Keys.Control | Keys.P },
            { "StopPlayback", Keys.Control | Keys.S },
            { "BookmarkStart", Keys.F8 },
            { "BookmarkEnd", Keys.F9 },
            { "BookmarkFromStart", Keys.Control | Keys.Alt | Keys.F8 },
            { "BookmarkToEnd", Keys.Control | Keys.Alt | Keys.F9 },
            { "SeekBackward", Keys.Shift | Keys.Space | Keys.MButton | Keys.LButton },
            { "SeekForward", Keys.Shift | Keys.Space | Keys.MButton | Keys.RButton | Keys.LButton },
            { "SeekBackwardLarge", Keys.Shift | Keys.Space | Keys.MButton | Keys.LButton | Keys.Control },
            { "SeekForwardLarge", Keys.Shift | Keys.Space | Keys.MButton | Keys.RButton | Keys.LButton | Keys.Control },
            { "VolumeUp", Keys.Control | Keys.Space | Keys.MButton | Keys.RButton },
            { "VolumeDown", Keys.Control | Keys.Space | Keys.Back },
            { "VolumeCustom", Keys.Control | Keys.U },
            { "PagePrevious", Keys.Control | Keys.F11 },
            { "PageNext", Keys.Control | Keys.F12 },
            { "MovePagePrevious", Keys.Control | Keys.Shift | Keys.F11 },
            { "MovePageNext", Keys.Control | Keys.Shift | Keys.F12 },
            { "DeletePagePrevious", Keys.Control | Keys.Alt | Keys.Shift | Keys.F11 },
            { "DeletePageNext", Keys.Control | Keys.Alt | Keys.Shift | Keys.F12 },
            { "SortAlphabetical", Keys.Alt | Keys.Space | Keys.ShiftKey | Keys.LButton },
            { "SortDate", Keys.Alt | Keys.Space | Keys.ShiftKey | Keys.RButton },
            { "SortCustom", Keys.Alt | Keys.Space | Keys.ShiftKey | Keys.LButton | Keys.RButton },
            { "LoopPlayback", Keys.Control | Keys.L },
            { "PlayAllClips", Keys.Control | Keys.Alt | Keys.P },
            { "PreviousAudio", Keys.Control | Keys.B },
            { "NextAudio", Keys.Control | Keys.F }
        };
        private bool exitRequested;
        private bool refreshingStatuses;
        private Keys hotkeyKey = Keys.C;
        /// <summary>
        /// Win32 modifier bits as passed to RegisterHotKey: 1 Alt, 2 Control, 4 Shift, so the
        /// default 7 means Ctrl+Alt+Shift.
        /// </summary>
        private uint hotkeyModifiers = 7;
        private string currentSlug;
        private int legacyChannelId;
        private bool licensed;

        internal ManagerForm()
        {
            // GetFullPath normalises the base directory, so later Path.Combine calls produce
            // absolute paths.
            root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            instancesDirectory = Path.Combine(root, "config", "instances");
            // CreateDirectory also creates the missing config parent and does nothing if the
            // folder exists.
            Directory.CreateDirectory(instancesDirectory);
            for (int index = 0; index < 10; index++)
            {
                // Keys.F1 + index runs from F1 up to F10. Slot 0 is Ctrl+F1 and
                // slot 9 is Ctrl+F10. Move adds Shift, and Delete adds Alt+Shift.
                actionShortcuts["PlaySlot" + index] = Keys.Control | Keys.F1 + index;
                actionShortcuts["MoveSlot" + index] = Keys.Control | Keys.Shift | Keys.F1 + index;
                actionShortcuts["DeleteSlot" + index] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F1 + index;
            }
            Text = "ClippieCom Manager " + CurrentVersion;
            AccessibleName = "ClippieCom Manager";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(820, 620);
            Size = new Size(980, 760);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The controls must exist before LoadManagerSettings, because the settings are written
            // straight into checkboxes, numeric boxes and hotkeyText.
            BuildInterface();
            LoadManagerSettings();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "ClippieCom Manager";
            trayIcon.Visible = true;
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open Clippie Manager", null, (s, e) => RestoreFromTray());
            trayMenu.Items.Add("Exit Manager", null, (s, e) => { exitRequested = true; Close(); });
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += (s, e) => RestoreFromTray();
            // Runs after LoadManagerSettings so the hotkey read from manager.ini is registered,
            // replacing the one OnHandleCreated may already have registered with the defaults.
            RegisterCurrentHotkey();
            LoadCloudPath();
            LoadInstances(null);
            EnsureControlInstance();
            RefreshLicense();
            // Hiding happens in Shown rather than in the constructor, so the window has been
            // created and shown once before it goes to the tray.
            Shown += (s, e) => { if (startInTray.Checked) HideToTray(); AutoStartConfiguredServers(); CheckForUpdates(false); };
            logTimer.Interval = 2500;
            // Every 2.5 seconds the log, server statuses and channel list are refreshed together.
            logTimer.Tick += delegate { RefreshLog(); RefreshServerStatuses(); RefreshChannels(); };
            logTimer.Start();
            // The faster 0.5 second timer keeps the playback position current and picks up
            // responses to commands this form has sent.
            playbackTimer.Interval = 500; playbackTimer.Tick += delegate { RefreshPlaybackStatus(); ReadManagerResponses(); }; playbackTimer.Start();
        }

        protected override void WndProc(ref Message message)
        {
            // 0x0312 is WM_HOTKEY. The id check ignores hotkeys registered under other ids, and
            // the early return keeps the message from the base handler.
            if (message.Msg == 0x0312 && message.WParam.ToInt32() == HotkeyId)
            {
                if (Visible) HideToTray(); else RestoreFromTray();
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. It returns true to consume the
        /// key, so a combination claimed by both a numbered selection and an action only ever
        /// triggers the numbered selection.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            // Ctrl with a digit selects that instance number; Ctrl+Shift with a digit, checked
            // next, toggles it.
            int number = ShortcutNumber(keyData, false);
            if (number > 0)
            {
                SelectControlNumber(number, true);
                return true;
            }
            int toggleNumber = ShortcutNumber(keyData, true);
            if (toggleNumber > 0) { ToggleInstanceNumber(toggleNumber); return true; }
            if (ShortcutMatches("Clip", keyData)) { RequestClip(false); return true; }
            if (ShortcutMatches("ClipDuration", keyData)) { RequestClip(true); return true; }
            if (ShortcutMatches("RecordToggle", keyData)) { SendManagerCommand(CommandInstanceSlug(), "RECORD_TOGGLE", ""); return true; }
            if (ShortcutMatches("PauseToggle", keyData)) { SendManagerCommand(CommandInstanceSlug(), "PAUSE_TOGGLE", ""); return true; }
            if (ShortcutMatches("StopPlayback", keyData)) { SendManagerCommand(CommandInstanceSlug(), "STOP_PLAYBACK", ""); return true; }
            if (ShortcutMatches("VolumeUp", keyData)) { SendManagerCommand(CommandInstanceSlug(), "VOLUME_DELTA", "5"); return true; }
            if (ShortcutMatches("VolumeDown", keyData)) { SendManagerCommand(CommandInstanceSlug(), "VOLUME_DELTA", "-5"); return true; }
            if (ShortcutMatches("VolumeCustom", keyData)) { PromptPlaybackVolume(); return true; }
            if (ShortcutMatches("LoopPlayback", keyData)) { SendManagerCommand(CommandInstanceSlug(), "LOOP_TOGGLE", ""); return true; }
            if (ShortcutMatches("PlayAllClips", keyData)) { PlayAllClipsOnServer(CommandInstanceSlug()); return true; }
            if (ShortcutMatches("PreviousAudio", keyData)) { SendManagerCommand(CommandInstanceSlug(), "PLAY_ADJACENT", "-1"); return true; }
            if (ShortcutMatches("NextAudio", keyData)) { SendManagerCommand(CommandInstanceSlug(), "PLAY_ADJACENT", "1"); return true; }
            for (int index = 0; index < 10; index++)
                if (ShortcutMatches("PlaySlot" + index, keyData)) { PlaySlotOnServer(CommandInstanceSlug(), libraryPageIndex * 10 + index); return true; }
            for (int index = 0; index < 10; index++)
                if (ShortcutMatches("MoveSlot" + index, keyData)) { MoveSlotWithPrompt(CommandInstanceSlug(), libraryPageIndex * 10 + index); return true; }
            for (int index = 0; index < 10; index++)
                if (ShortcutMatches("DeleteSlot" + index, keyData)) { DeleteSlotWithConfirmation(CommandInstanceSlug(), deleteSlotPageIndex * 10 + index); return true; }
            // Move and play slots share libraryPageIndex, so the move page keys just page the
            // library.
            if (ShortcutMatches("PagePrevious", keyData) || ShortcutMatches("MovePagePrevious", keyData)) { ChangeLibraryPage(-1); return true; }
            if (ShortcutMatches("PageNext", keyData) || ShortcutMatches("MovePageNext", keyData)) { ChangeLibraryPage(1); return true; }
            if (ShortcutMatches("DeletePagePrevious", keyData)) { ChangeDeleteSlotPage(-1); return true; }
            if (ShortcutMatches("DeletePageNext", keyData)) { ChangeDeleteSlotPage(1); return true; }
            if (ShortcutMatches("SortAlphabetical", keyData)) { SetLibrarySort(1); return true; }
            if (ShortcutMatches("SortDate", keyData)) { SetLibrarySort(0); return true; }
            if (ShortcutMatches("SortCustom", keyData)) { SetLibrarySort(2); return true; }
            // The seek step comes from the numeric boxes, whose ranges LoadManagerSettings fixes
            // at 1–60 and 1–300 seconds.
            if (ShortcutMatches("SeekBackward", keyData)) { SendSilentSeek(CommandInstanceSlug(), -(int)seekSmallSeconds.Value); return true; }
            if (ShortcutMatches("SeekForward", keyData)) { SendSilentSeek(CommandInstanceSlug(), (int)seekSmallSeconds.Value); return true; }
            if (ShortcutMatches("SeekBackwardLarge", keyData)) { SendSilentSeek(CommandInstanceSlug(), -(int)seekLargeSeconds.Value); return true; }
            if (ShortcutMatches("SeekForwardLarge", keyData)) { SendSilentSeek(CommandInstanceSlug(), (int)seekLargeSeconds.Value); return true; }
            // Bookmark keys act only while the Recordings tab is open and go to the instance
            // picked there, not the one CommandInstanceSlug returns.
            if (tabs.SelectedTab == libraryPage && ShortcutMatches("BookmarkStart", keyData)) { SendManagerCommand(SelectedLibrarySlug(), "BOOKMARK_START", ""); return true; }
            if (tabs.SelectedTab == libraryPage && ShortcutMatches("BookmarkEnd", keyData)) { SendManagerCommand(SelectedLibrarySlug(), "BOOKMARK_END", ""); return true; }
            if (tabs.SelectedTab == libraryPage && ShortcutMatches("BookmarkFromStart", keyData)) { SendManagerCommand(SelectedLibrarySlug(), "BOOKMARK_FROM_START", ""); return true; }
            if (tabs.SelectedTab == libraryPage && ShortcutMatches("BookmarkToEnd", keyData)) { SendManagerCommand(SelectedLibrarySlug(), "BOOKMARK_TO_END", ""); return true; }
            return base.ProcessCmdKey(ref message, keyData);
        }

        /// <summary>
        /// Needs an exact match of key and modifiers; an action name missing from the dictionary
        /// never matches.
        /// </summary>
        private bool ShortcutMatches(string action, Keys keyData)
        {
            Keys assigned;
            return actionShortcuts.TryGetValue(action, out assigned) && assigned == keyData;
        }

        /// <summary>
        /// Returns 1–10 for a digit pressed with exactly Control, plus Shift when requireShift is
        /// set, and 0 for anything else. Ctrl+3 gives D3 − D0 = 3, and Ctrl+0 gives 10. Ctrl+Alt+3
        /// gives 0 because the modifier sets must be equal.
        /// </summary>
        private static int ShortcutNumber(Keys keys, bool requireShift)
        {
            Keys keyModifiers = keys & Keys.Modifiers;
            Keys expectedModifiers = Keys.Control | (requireShift ? Keys.Shift : Keys.None);
            if (keyModifiers != expectedModifiers) return 0;
            Keys keyCode = keys & Keys.KeyCode;
            if (keyCode >= Keys.D1 && keyCode <= Keys.D9) return keyCode - Keys.D0;
            if (keyCode >= Keys.NumPad1 && keyCode <= Keys.NumPad9) return keyCode - Keys.NumPad0;
            if (keyCode == Keys.D0 || keyCode == Keys.NumPad0) return 10;
            return 0;
        }

        /// <summary>
        /// The hotkey belongs to the window handle, so it is registered again whenever the handle
        /// is recreated, as WinForms does when ShowInTaskbar changes in HideToTray.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterHotKey(Handle, HotkeyId, hotkeyModifiers, (int)hotkeyKey);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregisters while the handle is still valid, before the base call destroys it.
            UnregisterHotKey(Handle, HotkeyId);
            base.OnHandleDestroyed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close with minimize-to-tray on is turned into hiding. Exit from the tray
            // menu sets exitRequested, and other close reasons such as system shutdown also go
            // through.
            if (!exitRequested && minimizeToTray.Checked && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // Hiding the tray icon removes it from the notification area at once instead of
            // leaving it until the mouse passes over it.
            trayIcon.Visible = false;
            UnregisterHotKey(Handle, HotkeyId);
            base.OnFormClosing(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing counts as a request to go to the tray only when minimize-to-tray is on.
            if (minimizeToTray.Checked && WindowState == FormWindowState.Minimized) HideToTray();
        }

        private void HideToTray()
        {
            ShowInTaskbar = false;
            Hide();
        }

        private void RestoreFromTray()
        {
            // Show comes before restoring WindowState, so a window hidden while minimized comes
            // back at normal size.
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Unregistering first lets a changed key or modifier set replace the old registration
        /// under the same id.
        /// </summary>
        private void RegisterCurrentHotkey()
        {
            UnregisterHotKey(Handle, HotkeyId);
            RegisterHotKey(Handle, HotkeyId, hotkeyModifiers, (int)hotkeyKey);
        }

        /// <summary>
        /// Builds the text in the order Control, Shift, Alt, key; modifiers 7 with key C gives
        /// "Control+Shift+Alt+C".
        /// </summary>
        private string HotkeyDisplay()
        {
            List<string> parts = new List<string>();
            if ((hotkeyModifiers & 2) != 0) parts.Add("Control");
            if ((hotkeyModifiers & 4) != 0) parts.Add("Shift");
            if ((hotkeyModifiers & 1) != 0) parts.Add("Alt");
            parts.Add(hotkeyKey.ToString());
            return string.Join("+", parts);
        }

        private void CaptureHotkey(object sender, KeyEventArgs e)
        {
            // Pressing a modifier alone (Menu is the Alt key) is ignored, so capture waits for the
            // main key.
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu) return;
            uint modifiers = 0;
            if (e.Control) modifiers |= 2;
            if (e.Shift) modifiers |= 4;
            if (e.Alt) modifiers |= 1;
            // A hotkey with no modifier is refused with a beep, so a plain letter cannot become
            // the global hotkey.
            if (modifiers == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            // Only the fields and the display text change here; the new combination is not
            // registered until RegisterCurrentHotkey runs.
            hotkeyModifiers = modifiers;
            hotkeyKey = e.KeyCode;
            hotkeyText.Text = HotkeyDisplay();
            // Suppressing the key press keeps the typed key from also being entered as text in the
            // hotkey box.
            e.SuppressKeyPress = true;
            e.Handled = true;
        }

        private string ManagerSettingsPath { get { return Path.Combine(root, "config", "manager.ini"); } }

        private void LoadManagerSettings()
        {
            // A missing manager.ini is parsed as empty text, so every setting falls back to its
            // default.
            Dictionary<string, string> settings = ParseKeyValues(File.Exists(ManagerSettingsPath) ? File.ReadAllText(ManagerSettingsPath, Encoding.UTF8) : "");
            // RUN_AT_STARTUP and START_IN_TRAY are on only when the stored value is "true" in any
            // letter case.
            runAtStartup.Checked = string.Equals(Get(settings, "RUN_AT_STARTUP", "false"), "true", StringComparison.OrdinalIgnoreCase);
            startInTray.Checked = string.Equals(Get(settings, "START_IN_TRAY", "false"), "true", StringComparison.OrdinalIgnoreCase);
            minimizeToTray.Checked = string.Equals(Get(settings, "MINIMIZE_TO_TRAY", "true"), "true", StringComparison.OrdinalIgnoreCase);
            // Reversed test: any stored value except "false" leaves the selection notes on.
            instanceSelectionNotes.Checked = !string.Equals(Get(settings, "INSTANCE_SELECTION_NOTES", "true"), "false", StringComparison.OrdinalIgnoreCase);
            Keys parsedKey;
            if (Enum.TryParse(Get(settings, "HOTKEY_KEY", "C"), true, out parsedKey)) hotkeyKey = parsedKey;
            uint modifiers;
            // A stored modifier value of 0 is ignored, which keeps the default of 7 and keeps the
            // global hotkey from having no modifier.
            if (uint.TryParse(Get(settings, "HOTKEY_MODIFIERS", "7"), out modifiers) && modifiers > 0) hotkeyModifiers = modifiers;
            hotkeyText.Text = HotkeyDisplay();
            int assignedKeys;
            // Iterates over a copy of the keys because the loop assigns into the dictionary;
            // values that fail to parse as integers leave the default in place.
            foreach (string action in actionShortcuts.Keys.ToArray())
                if (int.TryParse(Get(settings, "SHORTCUT_" + action.ToUpperInvariant(), ""), out assignedKeys))
                    actionShortcuts[action] = (Keys)assignedKeys;
            // The window shortcut is always taken from HOTKEY_KEY and HOTKEY_MODIFIERS, so a
            // stored SHORTCUT_MANAGERTOGGLE is overwritten. The Win32 bits are converted so they
            // can be compared with keyData.
            actionShortcuts["ManagerToggle"] = ModifiersToKeys(hotkeyModifiers) | hotkeyKey;
            controlSlug = Get(settings, "CONTROL_INSTANCE", "");
            // Minimum and Maximum are set before Value because NumericUpDown rejects a value
            // outside its range, and its default maximum of 100 would reject the large seek.
            seekSmallSeconds.Minimum = 1;
            seekSmallSeconds.Maximum = 60;
            // Clamps a stored value into range, so 0 becomes 1 and 90 becomes 60.
            seekSmallSeconds.Value = Math.Max(1, Math.Min(60, (int)Number(settings, "SEEK_SMALL_SECONDS", 5)));
            seekLargeSeconds.Minimum = 1;
            seekLargeSeconds.Maximum = 300;
            seekLargeSeconds.Value = Math.Max(1, Math.Min(300, (int)Number(settings, "SEEK_LARGE_SECONDS", 30)));
        }

        private void SaveManagerSettings()
        {
            // Writes the same keys LoadManagerSettings reads, one KEY=value per line.
            StringBuilder text = new StringBuilder();
            text.AppendLine("RUN_AT_STARTUP=" + (runAtStartup.Checked ? "true" : "false"));
            text.AppendLine("START_IN_TRAY=" + (startInTray.Checked ? "true" : "false"));
            text.AppendLine("MINIMIZE_TO_TRAY=" + (minimizeToTray.Checked ? "true" : "false"));
            text.AppendLine("INSTANCE_SELECTION_NOTES=" + (instanceSelectionNotes.Checked ? "true" : "false"));
            text.AppendLine("HOTKEY_KEY=" + hotkeyKey);
            text.AppendLine("HOTKEY_MODIFIERS=" + hotkeyModifiers);
            text.AppendLine("CONTROL_INSTANCE=" + controlSlug);
            text.AppendLine("SEEK_SMALL_SECONDS=" + seekSmallSeconds.Value);
            text.AppendLine("SEEK_LARGE_SECONDS=" + seekLargeSeconds.Value);
            foreach (KeyValuePair<string, Keys> shortcut in actionShortcuts)
                text.AppendLine("SHORTCUT_" + shortcut.Key.ToUpperInvariant() + "=" + (int)shortcut.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(ManagerSettingsPath));
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(ManagerSettingsPath, text.ToString(), new UTF8Encoding(false));
            // The Run value starts the Manager when the user signs in; turning the option off
            // removes it again.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is quoted so that the space in the file name and any spaces in root
                // survive as one command.
                if (runAtStartup.Checked) run.SetValue("ClippieCom Manager", "\"" + Path.Combine(root, "ClippieCom Manager.exe") + "\"");
                else run.DeleteValue("ClippieCom Manager", false);
            }
        }

        /// <summary>
        /// Converts the Win32 modifier bits to WinForms Keys flags; 7 becomes Alt | Control |
        /// Shift.
        /// </summary>
        private static Keys ModifiersToKeys(uint modifiers)
        {
            Keys keys = Keys.None;
            if ((modifiers & 1) != 0) keys |= Keys.Alt;
            if ((modifiers & 2) != 0) keys |= Keys.Control;
            if ((modifiers & 4) != 0) keys |= Keys.Shift;
            return keys;
        }

        private static NumericUpDown PortControl(int value)
        {
            // Maximum is assigned before Value in the initializer, so the default port above 100
            // is accepted.
            return new NumericUpDown { Minimum = 1, Maximum = 65535, Value = value };
        }

        private static TextBox PasswordControl()
        {
            return new TextBox { UseSystemPasswordChar = true };
        }

        /// <summary>
        /// The vendor's public key. Its private half is not part of this program, so only the
        /// vendor can issue a key that verifies here.
        /// </summary>
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>xEG1ricQypM2CznJvPYtOptk5bGdeGa5JAO0S4qM2NkeVw/3KWwVEcdoxguzZek/Axiu2Iwwato8/IAt407ArTS/CD9o6eCeI4yx8d/95VplaEWuAzRHaPpXdh9/4xTkQ9fENI1/NGMoVDgRNKSdJPpSTCBzj7vRaYABEpdKkqie94Pl5TjNX0u3TDJWp2Tyl4XJbla3mTmabzRENVEWpEdHL2Z5ov6ji6zQbBpVAYWo+pUMZPCXB+LvWa9H61oO6lJ4JIflBBZh6Q2eV6HowLJSw3NC8HOgJLYgTmHrP+B2zaRuNqxPSG8LKJjXI3dNoh7nqIcf3gIiCM+mK79z6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private void RefreshLicense()
        {
            // The request code identifies this device: the first 20 hex digits of a SHA-256 of
            // the machine and user names, in groups of four.
            string digest;
            using (SHA256 sha = SHA256.Create())
                digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).Replace("-", "");
            // Takes characters 0–19 of the 64-digit hex digest, giving five dash-separated groups
            // of four.
            string code = string.Join("-", Enumerable.Range(0, 5).Select(group => digest.Substring(group * 4, 4)));
            requestCode.Text = code;
            string path = Path.Combine(root, "config", "license.key");
            string key = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            // Reset before checking, so a removed or changed key file clears an earlier licensed
            // state.
            licensed = false;
            if (key.Length > 0)
            {
                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(LicensePublicKey);
                        // Verifies the base64 key as a SHA-256 RSA signature over the exact
                        // request code text shown to the user, so the key only passes on the
                        // device that code came from.
                        licensed = rsa.VerifyData(Encoding.ASCII.GetBytes(code), "SHA256", Convert.FromBase64String(key));
                    }
                }
                catch (FormatException) { }
            }
            // Three outcomes: verified, a key present that fails, or no key file or an empty one.
            licenseStatus.Text = licensed ? "Licensed for this device."
                : key.Length > 0 ? "The license key is not valid for this device."
                : "Not licensed yet. Send the request code to get a license key.";
        }
    }
}
