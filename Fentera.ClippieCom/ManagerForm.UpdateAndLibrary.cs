/*
 * Updates the manager and manages saved recordings. The update path starts on the UI thread, then
 * runs on a worker thread: it pushes recordings to the cloud, downloads the package over HTTPS and
 * checks its SHA-256. It then returns to the UI thread to extract the updater, launch it and exit.
 * The library side resolves a server's saved folder, either local or cloud, and lists its WAV and
 * MP3 files. The order is by date, by name, or by a custom slot file, with the chosen sort kept in
 * a marker file beside the recordings. Slot play, move and delete actions rebuild that same stored
 * order, so slot numbers agree with what the list shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Fentera.ClippieCom
{
    internal sealed partial class ManagerForm : Form
    {
        void DownloadAndInstallUpdate(string packageSource, string expectedHash, string version, string runningInstances)
        {
            // The button stays disabled for the whole attempt, and each failure path turns it back
            // on; a successful launch exits instead.
            updateButton.Enabled = false;
            SetStatus("Preparing ClippieCom " + version + "...");
            // The cloud path is read here on the UI thread, before the work moves to the pool. An
            // empty box becomes a null root rather than a path.
            string preflightCloudText = cloudPath.Text.Trim();
            string preflightCloudRoot = preflightCloudText.Length == 0 ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(preflightCloudText));
            var progress = new UpdateProgressForm(version);
            progress.Show(this);
            progress.SetProgress(5, "Preparing download...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A fresh GUID in the name keeps repeated attempts from colliding. On success this
                // zip is not deleted here, because the updater receives it through -ZipPath.
                string zipPath = Path.Combine(Path.GetTempPath(), "ClippieCom-update-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    progress.SetProgress(7, "Pushing completed recordings to cloud...");
                    // Recordings are pushed before anything is downloaded, and the push result is
                    // appended to update-preflight.log under root with a round-trip timestamp.
                    string preflightLog = PushAllAudioBeforeUpdate(preflightCloudRoot);
                    File.AppendAllText(Path.Combine(root, "update-preflight.log"), DateTime.Now.ToString("o") + " " + preflightLog + Environment.NewLine, Encoding.UTF8);
                    progress.SetProgress(9, "Cloud safety push complete. Preparing update...");

                    Uri packageUri;
                    // Only an absolute URI with the https scheme gets past this check; a relative
                    // or http address throws, and the outer catch reports it.
                    if (!Uri.TryCreate(packageSource, UriKind.Absolute, out packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
                        throw new InvalidDataException("ClippieCom updates must use the trusted HTTPS download address.");

                    // The asynchronous download is made blocking by waiting on the event. That is
                    // acceptable here because this code already runs on a pool thread, not the UI
                    // thread.
                    using (var client = new WebClient())
                    using (var downloaded = new ManualResetEvent(false))
                    {
                        Exception downloadError = null;
                        client.Headers.Add("User-Agent", "ClippieCom-Manager/" + CurrentVersion);
                        // Download percent is mapped onto 10 to 60 of the overall bar, for example
                        // 50 percent shows as 10 + 25 = 35.
                        client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                        {
                            progress.SetDownloadProgress(10 + e.ProgressPercentage / 2);
                        };
                        // The completion handler only records the outcome and signals; the
                        // exception is rethrown after WaitOne so the outer catch handles it on
                        // this thread.
                        client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                        {
                            downloadError = e.Error;
                            if (e.Cancelled)
                                downloadError = new IOException("The update download was cancelled.");
                            downloaded.Set();
                        };
                        client.DownloadFileAsync(packageUri, zipPath);
                        downloaded.WaitOne();
                        if (downloadError != null)
                            throw downloadError;
                    }

                    progress.SetProgress(65, "Verifying update integrity...");
                    // The digest is formatted as uppercase hex with the dashes removed, and the
                    // comparison ignores case, so a lowercase expected hash still matches.
                    string actualHash;
                    using (var shaCheck = SHA256.Create())
                    using (var downloadedFile = File.OpenRead(zipPath))
                        actualHash = BitConverter.ToString(shaCheck.ComputeHash(downloadedFile)).Replace("-", "");
                    if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The ClippieCom package failed its SHA-256 integrity check.");

                    progress.SetProgress(75, "Verified. Starting protected installation...");
                    // Extraction and launch run on the UI thread so they can touch controls and
                    // call Application.Exit. Exceptions here no longer reach the outer catch,
                    // which is why this delegate has its own handlers.
                    BeginInvoke(new Action(delegate
                    {
                        string updater = Path.Combine(Path.GetTempPath(), "ClippieComUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
                        try
                        {
                            using (var archive = ZipFile.OpenRead(zipPath))
                            {
                                // The entry name must match this exact path inside the archive; a
                                // package laid out differently fails with a message and the zip is
                                // removed.
                                var updaterEntry = archive.GetEntry("ClippieCom/ClippieComUpdater.exe");
                                if (updaterEntry == null)
                                    throw new InvalidDataException("The verified package has no protected updater.");
                                updaterEntry.ExtractToFile(updater, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            updateButton.Enabled = true;
                            progress.Fail("Could not prepare the verified updater: " + ex.Message);
                            SetStatus("Could not prepare the verified updater: " + ex.Message);
                            File.Delete(zipPath);
                            return;
                        }

                        string launchLog = Path.Combine(root, "update-launch.log");
                        try
                        {
                            File.AppendAllText(launchLog, DateTime.Now.ToString("o") + " Starting verified updater " + updater + Environment.NewLine, Encoding.UTF8);
                            // Every path-like argument goes through QuoteArgument, so spaces,
                            // quotes and trailing backslashes in the zip path, instance list or
                            // root reach the updater as single arguments.
                            var startInfo = new ProcessStartInfo(updater, "-ZipPath " + QuoteArgument(zipPath) + " -ManagerProcessId " + Process.GetCurrentProcess().Id + " -RestartInstances " + QuoteArgument(runningInstances) + " -TargetRoot " + QuoteArgument(root));
                            startInfo.WorkingDirectory = root;
                            startInfo.UseShellExecute = true;
                            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            Process updaterProcess = Process.Start(startInfo);
                            if (updaterProcess == null)
                                throw new InvalidOperationException("Windows did not create the updater process.");
                            // The short pause lets an updater that fails at once exit first, so
                            // its exit code is reported instead of the manager closing with
                            // nothing running.
                            Thread.Sleep(750);
                            updaterProcess.Refresh();
                            if (updaterProcess.HasExited)
                                throw new InvalidOperationException("The updater process exited before installation began (exit code " + updaterProcess.ExitCode + ").");
                            File.AppendAllText(launchLog, DateTime.Now.ToString("o") + " Verified updater process " + updaterProcess.Id + " is running; closing Manager." + Environment.NewLine, Encoding.UTF8);
                            // The manager exits only after the updater process is confirmed to be
                            // still running.
                            Application.Exit();
                        }
                        catch (Exception ex)
                        {
                            // A failure to write the log is swallowed so the launch error still
                            // reaches the button, progress form and status.
                            try { File.AppendAllText(launchLog, DateTime.Now.ToString("o") + " Updater launch failed: " + ex + Environment.NewLine, Encoding.UTF8); } catch { }
                            updateButton.Enabled = true;
                            progress.Fail("Could not start the verified updater: " + ex.Message);
                            SetStatus("Could not start the verified updater: " + ex.Message);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // The zip is removed only if it exists, since failures before or during the
                    // download may leave none. The UI is updated through BeginInvoke because this
                    // runs on the pool thread.
                    try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                    BeginInvoke(new Action(delegate
                    {
                        updateButton.Enabled = true;
                        progress.Fail("Update failed: " + ex.Message);
                        SetStatus("Update failed: " + ex.Message);
                    }));
                }
            });
        }

        /// <summary>
        /// Quotes one value by Windows command-line rules: backslashes are literal unless they come
        /// before a quote. Before an embedded quote they are doubled and one more is added. Before
        /// the closing quote they are doubled. For example, a"b becomes "a\"b", and C:\dir\ becomes
        /// "C:\dir\\". A null value becomes an empty quoted pair.
        /// </summary>
        static string QuoteArgument(string value)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                // Backslashes are only counted here, because how many to write depends on the
                // character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Reads key=value lines into a case-insensitive map. Blank lines and lines without '=' are
        /// skipped, and so is a line whose '=' is its first character. Only the first '=' splits,
        /// so a=b=c gives key a and value b=c. A later duplicate key overwrites an earlier one.
        /// </summary>
        static Dictionary<string, string> ParseKeyValues(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf('=');
                if (split > 0)
                    result[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return result;
        }
        /// <summary>
        /// Stops the server chosen in the server list; with nothing selected it does nothing.
        /// </summary>
        void StopServer()
        {
            string slug = SelectedSlug();
            if (slug == null)
                return;
            StopServer(slug);
        }

        void StopServer(string slug)
        {
            // The slug is quoted so a name with spaces reaches the script as one -InstanceName
            // value.
            ProcessStartInfo startInfo = PowerShell("Stop-Clippie.ps1", "-InstanceName " + QuoteArgument(slug), true);
            using (Process stopProcess = Process.Start(startInfo))
            {
                // Both streams are read to the end before waiting, standard error in the background
                // while standard output is read, so neither full pipe can stall the script. The
                // 30-second wait only applies after the streams close.
                var errorRead = stopProcess.StandardError.ReadToEndAsync();
                string output = stopProcess.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                // Output and error are joined and trimmed. When both are empty, a fixed message is
                // shown instead of a blank status.
                stopProcess.WaitForExit(30000);
                string message = (output + Environment.NewLine + error).Trim();
                SetStatus(message.Length == 0 ? "Stop request completed." : message);
            }
        }

        /// <summary>
        /// Builds a hidden PowerShell run of a script under root with a profile-free, bypassed
        /// execution policy. UseShellExecute must be false for the redirection that capture turns
        /// on to be allowed.
        /// </summary>
        ProcessStartInfo PowerShell(string script, string arguments, bool capture)
        {
            return new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + Path.Combine(root, script) + "\" " + arguments)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = capture,
                RedirectStandardError = capture
            };
        }

        /// <summary>
        /// Removes a server's configuration only after confirmation. The server is stopped first,
        /// while its env file still exists for the stop script. The env file and launchers are then
        /// deleted, and the lists reload. The recording folders are not touched.
        /// </summary>
        void RemoveServer()
        {
            InstanceItem selected = servers.SelectedItem as InstanceItem;
            if (selected == null)
                return;
            if (MessageBox.Show(this, "Remove this server configuration and its launchers? Saved recordings will be kept.", "Remove server", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            StopServer();
            string envPath = Path.Combine(instancesDirectory, selected.Slug + ".env");
            if (File.Exists(envPath))
                File.Delete(envPath);
            // Launchers are matched by their whole file name, "_Start Clippie " or "_Stop Clippie "
            // and the display text, with case ignored, so a server whose name holds this one keeps
            // its launchers.
            foreach (string file in Directory.GetFiles(root, "_* Clippie *.cmd"))
                if (new[] { "_Start Clippie ", "_Stop Clippie " }.Any(prefix => string.Equals(Path.GetFileName(file), prefix + selected.Text + ".cmd", StringComparison.OrdinalIgnoreCase)))
                    File.Delete(file);
            // Both lists are reloaded after the deletions so neither still offers the removed
            // server.
            UpdateLibraries();
            LoadInstances(null);
            SetStatus("Server configuration removed; saved recordings were kept.");
        }

        string SelectedLibrarySlug()
        {
            var selected = libraryInstance.SelectedItem as InstanceItem;
            return selected == null ? null : selected.Slug;
        }

        /// <summary>
        /// Resolves the saved-recordings folder. For the cloud it is &lt;cloud
        /// root&gt;\data\&lt;slug&gt;\saved and throws if no cloud folder is set. Locally it comes
        /// from SAVE_PATH in the slug's env file, with ./data/&lt;slug&gt;/saved passed as the
        /// default. A relative value is taken against root, so slug main under C:\Clippie gives
        /// C:\Clippie\data\main\saved.
        /// </summary>
        string LibraryRoot(string slug, bool cloud)
        {
            if (cloud)
            {
                string cloudText = Environment.ExpandEnvironmentVariables(cloudPath.Text.Trim());
                if (string.IsNullOrWhiteSpace(cloudText))
                    throw new InvalidOperationException("Set up a cloud recording folder first.");
                return Path.Combine(Path.GetFullPath(cloudText), "data", slug, "saved");
            }
            string env = Path.Combine(instancesDirectory, slug + ".env");
            var values = ReadEnvironment(env);
            string configuredPath = Environment.ExpandEnvironmentVariables(Get(values, "SAVE_PATH", "./data/" + slug + "/saved"));
            return Path.GetFullPath(Path.IsPathRooted(configuredPath) ? configuredPath : Path.Combine(root, configuredPath));
        }

        /// <summary>
        /// Collects the files from the clips, recordings and bookmarks folders, WAV files before
        /// MP3 files within each, and silently skips a bucket folder that does not exist. The
        /// result is unordered apart from that grouping.
        /// </summary>
        static List<string> AudioFiles(string savedRoot)
        {
            var result = new List<string>();
            foreach (string bucket in new[] { "clips", "recordings", "bookmarks" })
            {
                string directory = Path.Combine(savedRoot, bucket);
                if (!Directory.Exists(directory))
                    continue;
                result.AddRange(Directory.GetFiles(directory, "*.wav"));
                result.AddRange(Directory.GetFiles(directory, "*.mp3"));
            }
            return result;
        }

        /// <summary>
        /// The root gets a trailing separator so the Uri treats its last segment as a folder. The
        /// result is unescaped, so C:\s with C:\s\clips\a b.wav gives clips\a b.wav rather than
        /// clips/a%20b.wav.
        /// </summary>
        static string RelativeAudioPath(string savedRoot, string path)
        {
            var rootUri = new Uri(savedRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(new Uri(path)).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The list index is the slot number. Any label starting with Alphabetical sorts by file
        /// name, any starting with Custom uses the slot file, and everything else sorts newest
        /// first by last write time.
        /// </summary>
        static List<string> OrderedAudioFiles(string savedRoot, string order)
        {
            var all = AudioFiles(savedRoot);
            if (order.StartsWith("Alphabetical", StringComparison.OrdinalIgnoreCase))
                return all.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
            if (order.StartsWith("Custom", StringComparison.OrdinalIgnoreCase))
            {
                string orderPath = Path.Combine(savedRoot, ".clippie-slots.txt");
                var custom = new List<string>();
                if (File.Exists(orderPath))
                    foreach (string line in File.ReadAllLines(orderPath, Encoding.UTF8))
                    {
                        // A "-" line keeps an empty slot as null, so later entries keep their
                        // numbers.
                        string entry = line.Trim();
                        if (entry == "-")
                        { custom.Add(null); continue; }
                        // An entry is kept only if it resolves inside the saved root, still exists
                        // and is not already listed. A blank line resolves to the root itself and
                        // fails the prefix test, so it holds no slot.
                        string full = Path.GetFullPath(Path.Combine(savedRoot, entry));
                        if (full.StartsWith(Path.GetFullPath(savedRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full) && !custom.Contains(full, StringComparer.OrdinalIgnoreCase))
                            custom.Add(full);
                    }
                // Files missing from the slot file follow the listed ones, newest first. A list
                // like "-", "clips\a.wav" therefore puts a.wav in slot 1 and new files from slot 2
                // on.
                custom.AddRange(all.Where(path => !custom.Contains(path, StringComparer.OrdinalIgnoreCase)).OrderByDescending(File.GetLastWriteTimeUtc));
                return custom;
            }
            return all.OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        }

        /// <summary>
        /// Nothing happens until a server, a location and a sort are all chosen. Index 1 of the
        /// location box means the cloud folder.
        /// </summary>
        void RefreshLibrary()
        {
            string slug = SelectedLibrarySlug();
            if (slug == null || libraryLocation.SelectedItem == null || librarySort.SelectedItem == null)
                return;
            bool cloud = libraryLocation.SelectedIndex == 1;
            string savedRoot = LibraryRoot(slug, cloud);
            // The three bucket folders are created up front so a new library has its expected
            // layout before it is listed.
            Directory.CreateDirectory(Path.Combine(savedRoot, "clips"));
            Directory.CreateDirectory(Path.Combine(savedRoot, "recordings"));
            Directory.CreateDirectory(Path.Combine(savedRoot, "bookmarks"));
            string sortPath = Path.Combine(savedRoot, ".clippie-sort");
            string storedSort = File.Exists(sortPath) ? File.ReadAllText(sortPath).Trim() : "date";
            // A missing sort file means date order. A word other than alphabetical or custom also
            // falls back to date.
            int expectedOrderIndex = storedSort == "alphabetical" ? 1 : storedSort == "custom" ? 2 : 0;
            // When the combo box disagrees with the stored sort, it is corrected and the method
            // returns without listing. The list is filled on a later call once the box already
            // matches.
            if (librarySort.SelectedIndex != expectedOrderIndex)
            {
                librarySort.SelectedIndex = expectedOrderIndex;
                return;
            }
            List<string> files = OrderedAudioFiles(savedRoot, librarySort.Text);
            // The keyboard page is clamped to 0 through 9, and ten pages of ten slots cover slots
            // 0 to 99.
            libraryPageIndex = Math.Max(0, Math.Min(libraryPageIndex, 9));
            libraryFiles.Items.Clear();
            for (int slot = 0; slot < files.Count; slot++)
            {
                // Empty custom slots get no row, but the loop index still counts them, so each row
                // shows its true slot number.
                if (files[slot] == null)
                    continue;
                var info = new FileInfo(files[slot]);
                var item = new ListViewItem(slot.ToString());
                item.SubItems.Add(info.Name);
                item.SubItems.Add(info.Directory.Name);
                item.SubItems.Add(AudioDurationText(info));
                item.SubItems.Add(info.LastWriteTime.ToString("g"));
                item.SubItems.Add((info.Length / 1024.0 / 1024.0).ToString("0.00") + " MB");
                item.Tag = new RecordingItem(slug, savedRoot, info.FullName, slot);
                libraryFiles.Items.Add(item);
            }
            libraryFiles.AccessibleDescription = files.Count(path => path != null) + " saved audio files, all shown. Keyboard slot page " + (libraryPageIndex + 1) + " controls slots " + (libraryPageIndex * 10) + " through " + (libraryPageIndex * 10 + 9) + ".";
        }

        /// <summary>
        /// A file marked offline returns Online only without being opened. Otherwise the result is
        /// cached under path, size and write time together, so an edited file is measured again.
        /// </summary>
        string AudioDurationText(FileInfo info)
        {
            if ((info.Attributes & FileAttributes.Offline) != 0)
                return "Online only";
            string key = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            string cached;
            if (durationCache.TryGetValue(key, out cached))
                return cached;
            try
            {
                double seconds = string.Equals(info.Extension, ".wav", StringComparison.OrdinalIgnoreCase)
                    ? WavSeconds(info.FullName) : Mp3Seconds(info.FullName);
                // A zero or negative length returns Unknown without caching it, so that file is
                // read again on the next refresh.
                if (seconds <= 0)
                    return "Unknown";
                TimeSpan span = TimeSpan.FromSeconds(seconds);
                // Durations under an hour show as m:ss, for example 75 seconds as 1:15; longer
                // ones add hours, so 3700 seconds shows as 1:01:40.
                cached = span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss") : span.ToString("m\\:ss");
            }
            catch { cached = "Unknown"; }
            durationCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Walks the RIFF chunks and takes the byte rate from the fmt chunk, which is stored after
        /// the format tag, channel count and sample rate. The data chunk size is then divided by
        /// that rate. For example, 1,764,000 bytes at 176,400 bytes per second gives 10 seconds. A
        /// data chunk met before fmt is skipped, so the method then returns 0.
        /// </summary>
        static double WavSeconds(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") return 0;
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") return 0;
                uint bytesPerSecond = 0;
                while (stream.Position + 8 <= stream.Length)
                {
                    string chunk = new string(reader.ReadChars(4));
                    uint size = reader.ReadUInt32();
                    // Chunks with an odd size carry one pad byte, and the next position is clamped
                    // to the file length so a corrupt size ends the loop.
                    long next = Math.Min(stream.Length, stream.Position + size + (size & 1));
                    if (chunk == "fmt " && size >= 12)
                    { reader.ReadUInt16(); reader.ReadUInt16(); reader.ReadUInt32(); bytesPerSecond = reader.ReadUInt32(); }
                    else if (chunk == "data" && bytesPerSecond > 0)
                        return (double)size / bytesPerSecond;
                    stream.Position = next;
                }
            }
            return 0;
        }

        /// <summary>
        /// Skips a leading tag header, then scans for MPEG Layer III frames and adds 1152 samples
        /// per MPEG-1 frame or 576 otherwise, divided by the frame's sample rate. At 44,100 Hz each
        /// MPEG-1 frame adds about 0.0261 seconds.
        /// </summary>
        static double Mp3Seconds(string path)
        {
            int[] mpeg1Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
            int[] mpeg2Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };
            int[] rates = { 44100, 48000, 32000, 0 };
            double seconds = 0;
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                if (stream.Length >= 10)
                {
                    byte[] id = reader.ReadBytes(10);
                    // When the first three bytes match the tag signature, reading resumes after
                    // the ten-byte header plus a size built from bytes 6 to 9 as four 7-bit
                    // groups.
                    if (id[0] == 0x49 && id[1] == 0x44 && id[2] == 0x33)
                        stream.Position = 10 + ((id[6] & 0x7F) << 21) + ((id[7] & 0x7F) << 14) + ((id[8] & 0x7F) << 7) + (id[9] & 0x7F);
                    else stream.Position = 0;
                }
                while (stream.Position + 4 <= stream.Length)
                {
                    long start = stream.Position;
                    byte[] headerBytes = reader.ReadBytes(4);
                    int header = (headerBytes[0] << 24) | (headerBytes[1] << 16) | (headerBytes[2] << 8) | headerBytes[3];
                    int version = (header >> 19) & 3;
                    int layer = (header >> 17) & 3;
                    int bitrateIndex = (header >> 12) & 15;
                    int rateIndex = (header >> 10) & 3;
                    int padding = (header >> 9) & 1;
                    // A word that lacks the 11-bit sync, has the reserved version, is not Layer
                    // III, or has a free, bad or reserved rate index is not a frame. The scan then
                    // slides forward one byte.
                    if ((header & unchecked((int)0xFFE00000)) != unchecked((int)0xFFE00000) || version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                    { stream.Position = start + 1; continue; }
                    int rate = rates[rateIndex];
                    if (version == 2) rate /= 2;
                    else if (version == 0) rate /= 4;
                    int kbps = version == 3 ? mpeg1Kbps[bitrateIndex] : mpeg2Kbps[bitrateIndex];
                    int samples = version == 3 ? 1152 : 576;
                    // The frame length in bytes comes from the bit rate and sample rate. At 128
                    // kbps and 44,100 Hz, MPEG-1 gives 144000 × 128 / 44100 = 417, plus the
                    // padding bit.
                    int length = (version == 3 ? 144000 : 72000) * kbps / rate + padding;
                    // A frame that would run past the end of the file is not counted, so a
                    // truncated last frame adds no time.
                    if (length < 4 || start + length > stream.Length)
                    { stream.Position = start + 1; continue; }
                    seconds += (double)samples / rate;
                    stream.Position = start + length;
                }
            }
            return seconds;
        }

        /// <summary>
        /// Writes the same three words that RefreshLibrary and StoredOrderLabel read back, into the
        /// folder for the current location.
        /// </summary>
        void SaveLibrarySort()
        {
            string slug = SelectedLibrarySlug();
            if (slug == null || librarySort.SelectedIndex < 0)
                return;
            string savedRoot = LibraryRoot(slug, libraryLocation.SelectedIndex == 1);
            Directory.CreateDirectory(savedRoot);
            File.WriteAllText(Path.Combine(savedRoot, ".clippie-sort"), librarySort.SelectedIndex == 1 ? "alphabetical" : librarySort.SelectedIndex == 2 ? "custom" : "date", Encoding.ASCII);
        }

        RecordingItem SelectedRecording()
        {
            return libraryFiles.SelectedItems.Count == 0 ? null : libraryFiles.SelectedItems[0].Tag as RecordingItem;
        }

        /// <summary>
        /// Shows a modal one-line input box. It returns the trimmed text on OK or Enter, and null
        /// on Cancel, Escape or closing.
        /// </summary>
        static string Prompt(Form owner, string title, string label, string initial)
        {
            using (var form = new Form())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Width = 460;
                form.Height = 150;
                var heading = new Label { Text = label, AutoSize = true, Left = 10, Top = 12 };
                var input = new TextBox { Left = 10, Top = 36, Width = 420, Text = initial, AccessibleName = label };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 270, Top = 70, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 350, Top = 70, AutoSize = true };
                form.Controls.AddRange(new Control[] { heading, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Shown += delegate { input.SelectAll(); input.Focus(); };
                return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }

        void MoveSelectedToSlot()
        {
            RecordingItem selected = SelectedRecording();
            if (selected == null)
            {
                MessageBox.Show(this, "Choose a recording first.", "No recording selected");
                return;
            }
            MoveRecordingWithPrompt(selected);
        }

        /// <summary>
        /// Moving always starts from the stored custom order, whatever view is shown. With [A, -,
        /// B], moving B to slot 0 removes B, inserts it before A and trims trailing empties,
        /// leaving [B, A]. Moving A to slot 2 instead fills the empty end slot, giving [-, B, A].
        /// </summary>
        void MoveRecordingWithPrompt(RecordingItem selected)
        {
            string input = Prompt(this, "Move recording", "New slot number, from 0 to 99:", selected.Slot.ToString());
            if (input == null) return;
            int requested;
            if (!int.TryParse(input, out requested) || requested < 0 || requested > 99)
            {
                MessageBox.Show(this, "Enter a slot from 0 through 99.", "Invalid slot");
                return;
            }
            List<string> ordered = OrderedAudioFiles(selected.SavedRoot, "Custom slot order");
            int from = ordered.FindIndex(path => String.Equals(path, selected.Path, StringComparison.OrdinalIgnoreCase));
            if (from >= 0)
                ordered.RemoveAt(from);
            // Empty slots are padded up to the target. An empty target slot is filled in place,
            // while an occupied one shifts later entries down by one.
            while (ordered.Count <= requested)
                ordered.Add(null);
            if (ordered[requested] == null)
                ordered[requested] = selected.Path;
            else
                ordered.Insert(requested, selected.Path);
            // Trailing empty slots are dropped so the file does not grow with "-" lines that hold
            // nothing.
            while (ordered.Count > 0 && ordered[ordered.Count - 1] == null)
                ordered.RemoveAt(ordered.Count - 1);
            File.WriteAllLines(Path.Combine(selected.SavedRoot, ".clippie-slots.txt"), ordered.Select(path => path == null ? "-" : RelativeAudioPath(selected.SavedRoot, path)), new UTF8Encoding(false));
            // Saving a move also switches the library to custom order. The combo box is updated
            // only when the view shows this server's local folder.
            File.WriteAllText(Path.Combine(selected.SavedRoot, ".clippie-sort"), "custom", Encoding.ASCII);
            if (libraryLocation.SelectedIndex == 0 && String.Equals(SelectedLibrarySlug(), selected.Slug, StringComparison.OrdinalIgnoreCase))
                librarySort.SelectedIndex = 2;
            RefreshLibrary();
        }

        /// <summary>
        /// Turns the stored sort word into a label whose prefix OrderedAudioFiles recognizes, with
        /// date as the default.
        /// </summary>
        string StoredOrderLabel(string savedRoot)
        {
            string sortPath = Path.Combine(savedRoot, ".clippie-sort");
            string stored = File.Exists(sortPath) ? File.ReadAllText(sortPath).Trim() : "date";
            return stored == "alphabetical" ? "Alphabetical" : stored == "custom" ? "Custom slot order" : "Date, newest first";
        }

        /// <summary>
        /// Slot actions always use the local folder and the stored sort, so keyboard slot numbers
        /// follow the saved order even when the combo box is showing something else.
        /// </summary>
        void PlaySlotOnServer(string slug, int slot)
        {
            if (string.IsNullOrWhiteSpace(slug)) return;
            string savedRoot = LibraryRoot(slug, false);
            List<string> ordered = OrderedAudioFiles(savedRoot, StoredOrderLabel(savedRoot));
            if (slot < 0 || slot >= ordered.Count || ordered[slot] == null)
            { AnnounceManager("Slot " + slot + " is empty for " + slug + "."); return; }
            PlayPathOnServer(slug, ordered[slot]);
        }

        void MoveSlotWithPrompt(string slug, int slot)
        {
            if (string.IsNullOrWhiteSpace(slug)) return;
            string savedRoot = LibraryRoot(slug, false);
            List<string> ordered = OrderedAudioFiles(savedRoot, StoredOrderLabel(savedRoot));
            if (slot < 0 || slot >= ordered.Count || ordered[slot] == null)
            { AnnounceManager("Slot " + slot + " is empty for " + slug + "."); return; }
            MoveRecordingWithPrompt(new RecordingItem(slug, savedRoot, ordered[slot], slot));
        }

        /// <summary>
        /// After confirmation, the file is deleted and its slot-file entries become "-". Deleting
        /// slot 1 of A, B, C leaves A, -, C, so C keeps slot 2.
        /// </summary>
        void DeleteSlotWithConfirmation(string slug, int slot)
        {
            if (string.IsNullOrWhiteSpace(slug)) return;
            string savedRoot = LibraryRoot(slug, false);
            List<string> ordered = OrderedAudioFiles(savedRoot, StoredOrderLabel(savedRoot));
            if (slot < 0 || slot >= ordered.Count || ordered[slot] == null)
            { AnnounceManager("Slot " + slot + " is empty for " + slug + "."); return; }
            string path = ordered[slot];
            if (MessageBox.Show(this, "Permanently delete slot " + slot + ", " + Path.GetFileName(path) + ", from " + slug + "?", "Delete recording", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            File.Delete(path);
            string order = Path.Combine(savedRoot, ".clippie-slots.txt");
            if (File.Exists(order))
            {
                string[] entries = File.ReadAllLines(order, Encoding.UTF8);
                string relative = RelativeAudioPath(savedRoot, path);
                for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
                    if (String.Equals(entries[entryIndex].Trim().Replace('/', Path.DirectorySeparatorChar), relative, StringComparison.OrdinalIgnoreCase))
                        entries[entryIndex] = "-";
                File.WriteAllLines(order, entries, new UTF8Encoding(false));
            }
            RefreshLibrary();
            AnnounceManager("Deleted slot " + slot + ", " + Path.GetFileName(path) + ", from " + slug + ".");
        }

        /// <summary>
        /// The page index is clamped to 0 through 9. For example, index 3 announces page 4, slots
        /// 30 through 39.
        /// </summary>
        void ChangeDeleteSlotPage(int delta)
        {
            deleteSlotPageIndex = Math.Max(0, Math.Min(9, deleteSlotPageIndex + delta));
            int firstSlot = deleteSlotPageIndex * 10;
            int lastSlot = firstSlot + 9;
            AnnounceManager("Delete shortcuts page " + (deleteSlotPageIndex + 1) + ", slots " + firstSlot + " through " + lastSlot + ".");
        }
    }
}
