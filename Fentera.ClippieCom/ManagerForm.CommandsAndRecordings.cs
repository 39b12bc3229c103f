/*
 * Lets a manager window drive running Clippie server instances and look after their saved
 * recordings. Instances are the *.env files in the instances directory, and their case-insensitive
 * order gives the Control+number keys. Requests go to a server as small files in that instance's
 * local saved folder: a command file, a playlist file and a play file. The server's status JSON
 * and response file are read back from the same folder and spoken to the user. The rest renames,
 * deletes and copies audio between the local and cloud roots, skipping files whose contents
 * already exist there, and shows log tails and the cloud folder setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Fentera.ClippieCom {
    internal sealed partial class ManagerForm : Form {
    private void ChangeLibraryPage(int delta) {
        // The page index is clamped to 0 through 9, so there are ten pages of ten keyboard slots.
        // For example, index 2 announces slots 20 through 29.
        libraryPageIndex=Math.Max(0, Math.Min(9, libraryPageIndex+delta));
        int low=libraryPageIndex*10;
        AnnounceManager("Keyboard slot page "+(libraryPageIndex+1)+", slots "+low+" through "+(low+9)+". The recordings list still shows every file.");
    }

    private void SetLibrarySort(int index) {
        if(index<0 || index>=librarySort.Items.Count) return;
        // The page goes back to the first one whenever the sort order changes.
        libraryPageIndex=0;
        librarySort.SelectedIndex=index;
        AnnounceManager("Recordings sorted by "+librarySort.Text+".");
    }

    private void PromptPlaybackVolume() {
        string value=Prompt(this,"Playback volume","Volume percent, from 0 to 100:","30");
        int percent;
        // Prompt returns null when the dialog is cancelled, and that case is left without a
        // message.
        if(value==null) return;
        if(!int.TryParse(value,out percent) || percent<0 || percent>100) {
            MessageBox.Show(this,"Enter a volume from 0 through 100.","Invalid volume"); return;
        }
        // CommandInstanceSlug may return null or blank, and SendManagerCommand then does nothing.
        SendManagerCommand(CommandInstanceSlug(),"VOLUME_SET",percent.ToString());
    }

    private void PlayAllClipsOnServer(string slug) {
        if(string.IsNullOrWhiteSpace(slug)) return;
        // This always reads from the local saved root, whatever location the library view shows.
        string savedRoot = LibraryRoot(slug,false);
        WritePlaylist(slug,OrderedAudioFiles(savedRoot,StoredOrderLabel(savedRoot)).Where(path=>path!=null).ToList(),"all saved audio");
    }

    private void PlayAllForLibraryInstance(bool shuffle) {
        string slug=SelectedLibrarySlug(); if(string.IsNullOrWhiteSpace(slug)) return;
        // Location index 1 selects the root passed as true to LibraryRoot, which is the cloud root
        // in the bulk transfers below. The playlist file itself is still written under the local
        // root.
        string savedRoot=LibraryRoot(slug,libraryLocation.SelectedIndex==1);
        List<string> paths=OrderedAudioFiles(savedRoot,StoredOrderLabel(savedRoot)).Where(path=>path!=null).ToList();
        // Sorting on a fresh Guid for each path gives a random order.
        if(shuffle) paths=paths.OrderBy(path=>Guid.NewGuid()).ToList();
        WritePlaylist(slug,paths,shuffle?"shuffled saved audio":"all saved audio");
    }

    private void PlayFromSelectedOnServer(bool shuffle) {
        RecordingItem item=SelectedRecording();
        if(item==null){AnnounceManager("Choose a recording first.");return;}
        List<string> ordered=OrderedAudioFiles(item.SavedRoot,StoredOrderLabel(item.SavedRoot));
        // The selected file is found case-insensitively. If it is not found, the list stays empty
        // and WritePlaylist reports that there is nothing to play.
        int selectedIndex=ordered.FindIndex(path=>string.Equals(path,item.Path,StringComparison.OrdinalIgnoreCase));
        List<string> paths=selectedIndex<0?new List<string>():ordered.Skip(selectedIndex).Where(path=>path!=null).ToList();
        if(shuffle) paths=paths.OrderBy(path=>Guid.NewGuid()).ToList();
        WritePlaylist(item.Slug,paths,"play from here");
    }

    private void WritePlaylist(string slug,List<string> paths,string description) {
        // An empty list is checked first, so the "no saved audio" message comes before any running
        // check.
        if(paths.Count==0) {
            AnnounceManager("There is no saved audio to play for "+slug+".");
            return;
        }
        if(!IsInstanceRunning(slug)) {
            AnnounceManager("Start "+slug+" first. The server is stopped.");
            return;
        }
        string file=Path.Combine(LibraryRoot(slug,false),".clippie-manager-playlist");
        // Each path becomes one Base64 line of its UTF-8 bytes, so paths with unusual characters
        // stay on a single line. A later request overwrites the file.
        string encoded=string.Join(Environment.NewLine,paths.Select(path=>Convert.ToBase64String(Encoding.UTF8.GetBytes(path))));
        File.WriteAllText(file,encoded,new UTF8Encoding(false));
        SetStatus("Requested "+description+" on TeamTalk: "+paths.Count+" files.");
    }

    private string CommandInstanceSlug() {
        // The chosen instance is brought back to a configured one before it is used.
        EnsureControlInstance();
        string slug=controlSlug;
        // The message is shown, but the blank slug is still returned, and callers must treat it as
        // "no target".
        if(string.IsNullOrWhiteSpace(slug))
            MessageBox.Show(this,"Choose a server instance first.","No server selected");
        return slug;
    }

    private List<InstanceItem> ConfiguredInstances() {
        // Instances are sorted by .env path, ignoring case, so the Nth entry is stable for the
        // Control+N keys. The label falls back to the file name when CLIPPIE_INSTANCE_LABEL is
        // absent.
        return Directory.GetFiles(instancesDirectory,"*.env").OrderBy(path=>path,StringComparer.OrdinalIgnoreCase).Select(path=>{string slug=Path.GetFileNameWithoutExtension(path);Dictionary<string,string> values=ReadEnvironment(path);return new InstanceItem(Get(values,"CLIPPIE_INSTANCE_LABEL",slug),slug);}).ToList();
    }

    private void EnsureControlInstance() {
        List<InstanceItem> instances=ConfiguredInstances();
        // With no .env files there is no control instance, so controlSlug is set to null.
        if(instances.Count==0){controlSlug=null;return;}
        // The current choice is kept if it still names a configured instance. Otherwise the first
        // one in sorted order is taken.
        if(!instances.Any(item=>string.Equals(item.Slug,controlSlug,StringComparison.OrdinalIgnoreCase))) controlSlug=instances[0].Slug;
    }

    private void AnnounceManager(string message) {
        SetStatus(message);
        announcementStatus.Announce(message);
        // Reading Handle before the window exists would force it to be created, so the events are
        // raised only once it has been.
        if(announcementStatus.IsHandleCreated) {
            NotifyWinEvent(0x800C,announcementStatus.Handle,-4,0);
            NotifyWinEvent(0x8019,announcementStatus.Handle,-4,0);
            NotifyWinEvent(0x0002,announcementStatus.Handle,-4,0);
        }
    }

    private void AnnounceControlInstance(string message) {
        AnnounceManager(message);
    }

    private void PlayInstanceFeedback(int number) {
        if(!instanceSelectionNotes.Checked) return;
        // These are the frequencies in hertz passed to Console.Beep, one for each instance number
        // from 1 to 10.
        int[] notes={262,294,330,349,392,440,494,523,587,659};
        // Numbers outside 1 to 10 are clamped. For example, 0 plays the first value and 12 plays
        // the last.
        int index=Math.Max(1,Math.Min(10,number))-1;
        // The beep blocks for 110 ms, so it runs on a pool thread to keep the UI responsive. If
        // Console.Beep throws, the system asterisk sound is played instead.
        ThreadPool.QueueUserWorkItem(delegate {
            try { Console.Beep(notes[index],110); }
            catch { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }
        });
    }

    private void SelectControlNumber(int number,bool announce) {
        List<InstanceItem> instances=ConfiguredInstances();
        if(number<1 || number>instances.Count) {
            // Instance number 10 is the 0 key, so it is spoken as "0".
            if(announce) { System.Media.SystemSounds.Hand.Play(); AnnounceControlInstance("No Clippie instance is assigned to Control+"+(number==10?"0":number.ToString())+"."); }
            return;
        }
        controlSlug=instances[number-1].Slug;
        // The new choice is saved right away, even when it is not announced.
        SaveManagerSettings();
        if(announce) { PlayInstanceFeedback(number); AnnounceControlInstance("Control instance selected: "+instances[number-1].Text+", number "+(number==10?"0":number.ToString())+"."); }
    }

    private void ToggleInstanceNumber(int number) {
        List<InstanceItem> instances=ConfiguredInstances();
        if(number<1 || number>instances.Count) {
            System.Media.SystemSounds.Hand.Play();
            AnnounceControlInstance("No Clippie instance is assigned to Control+Shift+"+(number==10?"0":number.ToString())+".");
            return;
        }
        InstanceItem item=instances[number-1];
        controlSlug=item.Slug;
        SaveManagerSettings();
        PlayInstanceFeedback(number);
        // The key toggles the server: a running instance is stopped and a stopped one is started.
        // Either way it becomes the control instance.
        if(IsInstanceRunning(item.Slug)) {
            StopServer(item.Slug);
            AnnounceControlInstance(item.Text+" stopped and selected as the control instance.");
        } else {
            StartServer(item.Slug,false);
            AnnounceControlInstance(item.Text+" starting and selected as the control instance.");
        }
    }

    private void SendManagerCommand(string slug,string command,string argument) {
        if(string.IsNullOrWhiteSpace(slug)) return;
        if(!IsInstanceRunning(slug)) {
            AnnounceManager("Start "+slug+" first. The server is stopped.");
            return;
        }
        try {
            string savedRoot=LibraryRoot(slug,false);
            // The saved folder may not exist yet on a fresh instance.
            Directory.CreateDirectory(savedRoot);
            string file=Path.Combine(savedRoot,".clippie-manager-command");
            string temporary=file+".partial";
            // The command file holds one line: the command, a tab and the argument, where a null
            // argument becomes empty. For example: "VOLUME_SET\t30".
            File.WriteAllText(temporary,command+"\t"+(argument??""),new UTF8Encoding(false));
            // Writing to ".partial" first and then replacing or moving it means the server never
            // reads a half-written command.
            if(File.Exists(file)) File.Replace(temporary,file,null); else File.Move(temporary,file);
            // For example, "VOLUME_SET" is shown as "volume set".
            SetStatus("Sent "+command.ToLowerInvariant().Replace('_',' ')+" to "+slug+".");
        } catch(Exception exception) { AnnounceManager("Could not contact Clippie: "+exception.Message); }
    }

    /// <summary>
    /// Seeks are relative. For example, -5 sends "SEEK\t-5|silent".
    /// </summary>
    private void SendSilentSeek(string slug,int seconds) { SendManagerCommand(slug,"SEEK",seconds.ToString()+"|silent"); }

    private void RequestClip(bool askDuration) { RequestClipFor(CommandInstanceSlug(),askDuration); }

    private void RequestClipFor(string slug,bool askDuration) {
        // An empty argument leaves the clip length to the server.
        string argument="";
        if(askDuration) {
            string value=Prompt(this,"Clip duration","Seconds to save from the rolling buffer:","30");
            if(value==null) return;
            int seconds;
            if(!int.TryParse(value,out seconds) || seconds<1 || seconds>300) { MessageBox.Show(this,"Enter 1 through 300 seconds.","Invalid clip duration"); return; }
            argument=value;
        }
        SendManagerCommand(slug,"CLIP",argument);
    }

    private static double JsonNumber(string json,string name) {
        // The value is found with a regex, not a JSON parser. Only plain decimals such as "-12.5"
        // match, and a missing key, a null or an exponent gives 0.
        Match match=Regex.Match(json,"\""+Regex.Escape(name)+"\"\\s*:\\s*(-?[0-9]+(?:\\.[0-9]+)?)",RegexOptions.IgnoreCase);
        double value;
        return match.Success && double.TryParse(match.Groups[1].Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)?value:0;
    }

    private static bool JsonBool(string json,string name) {
        Match match=Regex.Match(json,"\""+Regex.Escape(name)+"\"\\s*:\\s*(true|false)",RegexOptions.IgnoreCase);
        // Only a literal true or false counts, in any case. Anything else reads as false.
        return match.Success && string.Equals(match.Groups[1].Value,"true",StringComparison.OrdinalIgnoreCase);
    }

    private static string TimeText(double seconds) {
        if(seconds<0) seconds=0;
        TimeSpan value=TimeSpan.FromSeconds(seconds);
        // For example, 75 seconds gives "1:15" and 3725 seconds gives "1:02:05". Negative input
        // shows as "0:00".
        return value.TotalHours>=1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }

    private void RefreshPlaybackStatus() {
        string slug=SelectedLibrarySlug();
        if(slug==null) return;
        string file=Path.Combine(LibraryRoot(slug,false),".clippie-manager-status.json");
        try {
            // A missing status file shows as unavailable, not as stopped.
            if(!File.Exists(file)) { playbackStatus.Text="Server playback: status unavailable"; return; }
            string json=File.ReadAllText(file,Encoding.UTF8);
            bool active=JsonBool(json,"playback_active"), paused=JsonBool(json,"playback_paused");
            currentPlaybackSeconds=JsonNumber(json,"playback_position");
            currentPlaybackDuration=JsonNumber(json,"playback_duration");
            double start=JsonNumber(json,"bookmark_start");
            // The bookmark part is left out only when the JSON holds exactly "bookmark_start":
            // null with a single space. Otherwise the parsed start is shown.
            playbackStatus.Text=active ? "Server playback: "+TimeText(currentPlaybackSeconds)+" of "+TimeText(currentPlaybackDuration)+(paused?", paused":", playing")+(json.IndexOf("\"bookmark_start\": null",StringComparison.OrdinalIgnoreCase)<0?"; bookmark start "+TimeText(start):"") : "Server playback: stopped";
            playbackStatus.AccessibleDescription=playbackStatus.Text;
            // The flag makes SeekToSlider ignore the value changes made here, so refreshing the
            // display does not send a seek back to the server.
            updatingPlaybackPosition=true;
            // The slider runs from 0 to 1000 in thousandths of the track. For example, 45 s of 180
            // s gives 250.
            playbackPosition.Value=active && currentPlaybackDuration>0 ? Math.Max(0,Math.Min(1000,(int)Math.Round(currentPlaybackSeconds*1000/currentPlaybackDuration))) : 0;
            playbackPosition.SpokenValue=active ? TimeText(currentPlaybackSeconds)+" of "+TimeText(currentPlaybackDuration) : "stopped";
            playbackPosition.Enabled=active;
            playbackPosition.NotifyValueChanged();
            updatingPlaybackPosition=false;
        } catch(IOException) { }
    }

    private void SeekToSlider() {
        if(updatingPlaybackPosition || currentPlaybackDuration<=0) return;
        // The slider value is turned back into seconds, and the difference from the last known
        // position is sent as a relative seek. For example, value 500 on a 200 s track at 90 s
        // sends +10.
        double target=playbackPosition.Value*currentPlaybackDuration/1000.0;
        int delta=(int)Math.Round(target-currentPlaybackSeconds);
        if(delta!=0) SendSilentSeek(SelectedLibrarySlug(),delta);
    }

    private void PlaybackPositionKeyDown(object sender,KeyEventArgs e) {
        if(currentPlaybackDuration<=0) return;
        int delta=0;
        if(e.KeyCode==Keys.Left) delta=-(int)seekSmallSeconds.Value;
        else if(e.KeyCode==Keys.Right) delta=(int)seekSmallSeconds.Value;
        else if(e.KeyCode==Keys.Next) delta=-(int)seekLargeSeconds.Value;
        else if(e.KeyCode==Keys.Prior) delta=(int)seekLargeSeconds.Value;
        else if(e.KeyCode==Keys.Home) delta=-(int)Math.Round(currentPlaybackSeconds);
        else if(e.KeyCode==Keys.End) delta=(int)Math.Round(currentPlaybackDuration-currentPlaybackSeconds);
        else return;
        // Handled keys are suppressed so the trackbar does not also move itself and fire a second
        // seek through SeekToSlider.
        e.Handled=true;
        e.SuppressKeyPress=true;
        if(delta!=0) SendSilentSeek(SelectedLibrarySlug(),delta);
    }

    private void ReadManagerResponses() {
        foreach(string file in Directory.GetFiles(instancesDirectory,"*.env")) {
            string slug=Path.GetFileNameWithoutExtension(file);
            string response=Path.Combine(LibraryRoot(slug,false),".clippie-manager-response");
            try {
                if(!File.Exists(response)) continue;
                // Responses older than 30 seconds are still deleted but not spoken, so old
                // messages are not read out late.
                bool stale=DateTime.UtcNow-File.GetLastWriteTimeUtc(response)>TimeSpan.FromSeconds(30);
                string message=File.ReadAllText(response,Encoding.UTF8).Trim();
                File.Delete(response);
                if(!stale && message.Length>0) AnnounceManager(message);
            } catch(IOException) { }
        }
    }

    private void PlaySelectedLocally() {
        RecordingItem item=SelectedRecording();
        if(item==null) return;
        // UseShellExecute opens the file with whatever program is associated with its type.
        Process.Start(new ProcessStartInfo(item.Path){UseShellExecute=true});
        SetStatus("Opened "+Path.GetFileName(item.Path)+" in the default media player.");
    }

    private void PlaySelectedOnServer() {
        RecordingItem item=SelectedRecording();
        if(item==null) return;
        PlayPathOnServer(item.Slug,item.Path);
    }

    private void PlayPathOnServer(string slug,string path) {
        if(!IsInstanceRunning(slug)) {
            MessageBox.Show(this,"Start the selected TeamTalk server first.","Server is stopped");
            return;
        }
        string requests=Path.Combine(LibraryRoot(slug,false),".clippie-manager-play");
        Directory.CreateDirectory(Path.GetDirectoryName(requests));
        // There is only one pending play request: a new one overwrites the file.
        File.WriteAllText(requests,path,new UTF8Encoding(false));
        SetStatus("Requested TeamTalk playback of "+Path.GetFileName(path)+".");
    }

    private void RenameSelectedRecording() {
        RecordingItem item=SelectedRecording();
        if(item==null) return;
        string requested=Prompt(this,"Rename recording","New file name:",Path.GetFileNameWithoutExtension(item.Path));
        if(requested==null) return;
        // The extension the user types is dropped and the original one kept. For example,
        // "interview.mp3" becomes "interview". Runs of reserved characters become "-", and leading
        // or trailing spaces and dots are removed.
        string safe=Regex.Replace(Path.GetFileNameWithoutExtension(requested),"[<>:\"/\\\\|?*]+","-").Trim(' ','.');
        if(safe.Length==0) { MessageBox.Show(this,"That file name is not valid.","Invalid name"); return; }
        string destination=Path.Combine(Path.GetDirectoryName(item.Path),safe+Path.GetExtension(item.Path).ToLowerInvariant());
        // A clash with the recording's own path is allowed, so the case of a name can be changed.
        if(File.Exists(destination) && !string.Equals(destination,item.Path,StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this,"A recording with that name already exists.","Name already used"); return; }
        File.Move(item.Path,destination);
        string marks=Path.Combine(item.SavedRoot,".clippie-slots.txt");
        if(File.Exists(marks)) {
            string oldRelative=RelativeAudioPath(item.SavedRoot,item.Path);
            string newRelative=RelativeAudioPath(item.SavedRoot,destination);
            // Slot lines that match the old relative path, ignoring case, after trimming and
            // turning "/" into the platform separator, are replaced with the new path. Other lines
            // are kept as they are, so keyboard slots still point at the renamed file.
            File.WriteAllLines(marks,File.ReadAllLines(marks,Encoding.UTF8).Select(line=>string.Equals(line.Trim().Replace('/',Path.DirectorySeparatorChar),oldRelative,StringComparison.OrdinalIgnoreCase)?newRelative:line),new UTF8Encoding(false));
        }
        RefreshLibrary(); SetStatus("Renamed recording to "+Path.GetFileName(destination)+".");
    }

    private void DeleteSelectedRecording() {
        RecordingItem item=SelectedRecording();
        if(item==null) return;
        if(MessageBox.Show(this,"Permanently delete "+Path.GetFileName(item.Path)+"?","Delete recording",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
        // The file is deleted permanently, not moved to the Recycle Bin.
        File.Delete(item.Path);
        RefreshLibrary(); SetStatus("Deleted "+Path.GetFileName(item.Path)+".");
    }

    private static bool SameFile(string first,string second) {
        FileInfo firstInfo=new FileInfo(first),secondInfo=new FileInfo(second);
        // Files of different length are rejected without reading them. Files of equal length are
        // compared by their SHA-256 hashes.
        if(firstInfo.Length!=secondInfo.Length) return false;
        using(SHA256 sha=SHA256.Create()) using(FileStream left=File.OpenRead(first)) using(FileStream right=File.OpenRead(second)) return sha.ComputeHash(left).SequenceEqual(sha.ComputeHash(right));
    }

    private void TransferSelectedRecording(bool push) {
        RecordingItem item=SelectedRecording(); if(item==null) return;
        bool localNow=libraryLocation.SelectedIndex==1;
        // Push is refused while location index 1 is shown and pull while it is not, because the
        // selection must be in the source root.
        if((push && localNow) || (!push && !localNow)) { MessageBox.Show(this,push?"Choose a local recording to push.":"Choose a cloud recording to pull.","Wrong location"); return; }
        string destinationRoot=LibraryRoot(item.Slug,push);
        // The name of the file's parent folder is recreated under the destination root, keeping
        // the same grouping.
        string bucket=new DirectoryInfo(Path.GetDirectoryName(item.Path)).Name;
        string directory=Path.Combine(destinationRoot,bucket);
        Directory.CreateDirectory(directory);
        string destination=Path.Combine(directory,Path.GetFileName(item.Path));
        if(File.Exists(destination)) {
            // Only a same-named file with identical contents stops the copy. Anything else gets a
            // numbered name.
            if(SameFile(item.Path,destination)) { AnnounceManager("That recording is already present at the destination."); return; }
            string stem=Path.GetFileNameWithoutExtension(destination), extension=Path.GetExtension(destination);
            // Numbers start at 2. For example, "a.wav" becomes "a (2).wav", then "a (3).wav".
            for(int number=2;;number++) { string candidate=Path.Combine(directory,stem+" ("+number+")"+extension); if(!File.Exists(candidate)) { destination=candidate; break; } }
        }
        File.Copy(item.Path,destination,false);
        AnnounceManager((push?"Pushed ":"Pulled ")+Path.GetFileName(destination)+".");
    }

    private static string UniqueDestination(string directory,string name) {
        string destination=Path.Combine(directory,name);
        // The plain name is used when it is free. Otherwise the same numbering as above is used.
        if(!File.Exists(destination)) return destination;
        string stem=Path.GetFileNameWithoutExtension(name), extension=Path.GetExtension(name);
        for(int number=2;;number++) { string candidate=Path.Combine(directory,stem+" ("+number+")"+extension); if(!File.Exists(candidate)) return candidate; }
    }

    private static string FindIdenticalAudio(string savedRoot,string source) {
        // Every audio file under the root is compared, whatever its folder or name, so moved or
        // renamed copies are also recognised. This reads each file of matching length.
        foreach(string candidate in AudioFiles(savedRoot)) {
            // A candidate that cannot be read is skipped, not treated as a mismatch error.
            try { if(SameFile(source,candidate)) return candidate; } catch(IOException) { }
        }
        return null;
    }

    private string PushAllAudioBeforeUpdate(string cloudRoot) {
        if(string.IsNullOrWhiteSpace(cloudRoot)) return "No cloud folder configured; pre-update push skipped.";
        int added=0,already=0,conflicts=0;
        foreach(string file in Directory.GetFiles(instancesDirectory,"*.env")) {
            string slug=Path.GetFileNameWithoutExtension(file);
            string localSaved=LibraryRoot(slug,false);
            // The cloud layout is cloudRoot/data/<slug>/saved/<parent folder>, built directly from
            // the given root, not through LibraryRoot.
            string cloudSaved=Path.Combine(cloudRoot,"data",slug,"saved");
            foreach(string source in AudioFiles(localSaved)) {
                string bucket=new DirectoryInfo(Path.GetDirectoryName(source)).Name;
                string directory=Path.Combine(cloudSaved,bucket);
                Directory.CreateDirectory(directory);
                // Identical contents anywhere in the instance's cloud root count as already
                // present, so running this twice adds nothing the second time.
                if(FindIdenticalAudio(cloudSaved,source)!=null) { already++; continue; }
                string requested=Path.Combine(directory,Path.GetFileName(source));
                string destination=File.Exists(requested) ? UniqueDestination(directory,Path.GetFileName(source)) : requested;
                // A file that had to take a numbered name is counted as a conflict, and it is also
                // counted as added.
                if(!string.Equals(destination,requested,StringComparison.OrdinalIgnoreCase)) conflicts++;
                File.Copy(source,destination,false); added++;
            }
        }
        return "Pre-update cloud push complete: "+added+" added, "+already+" already present, "+conflicts+" conflicts preserved separately.";
    }

    private void TransferAllRecordings(bool push) {
        SetStatus(push?"Pushing all recordings...":"Pulling all recordings...");
        // The transfer runs on a pool thread. Its result, or the failure that ended it, is announced
        // on the UI thread, because the announcement touches controls.
        ThreadPool.QueueUserWorkItem(delegate { try {
            int copied=0, already=0, conflicts=0;
            foreach(string file in Directory.GetFiles(instancesDirectory,"*.env")) {
                // The false and true roots swap roles for a push and a pull, so one loop serves
                // both directions for every instance.
                string slug=Path.GetFileNameWithoutExtension(file), localSaved=LibraryRoot(slug,false), source=push?localSaved:LibraryRoot(slug,true), destinationRoot=push?LibraryRoot(slug,true):localSaved;
                foreach(string audio in AudioFiles(source)) {
                    string bucket=new DirectoryInfo(Path.GetDirectoryName(audio)).Name;
                    string directory=Path.Combine(destinationRoot,bucket);
                    Directory.CreateDirectory(directory);
                    if(FindIdenticalAudio(destinationRoot,audio)!=null) { already++; continue; }
                    // Each copy that needed a numbered name adds to conflicts. The copy still
                    // counts toward copied.
                    string destination=UniqueDestination(directory,Path.GetFileName(audio)); if(!string.Equals(destination,Path.Combine(directory,Path.GetFileName(audio)),StringComparison.OrdinalIgnoreCase)) conflicts++;
                    File.Copy(audio,destination,false); copied++;
                }
            }
            BeginInvoke(new Action(delegate { AnnounceManager((push?"Push complete: ":"Pull complete: ")+copied+" files copied, "+already+" already present, "+conflicts+" conflicts preserved separately."); }));
        } catch(Exception error) { BeginInvoke(new Action(delegate { AnnounceManager((push?"Push failed: ":"Pull failed: ")+error.Message); })); } });
    }

    private void TransferInstanceRecordings(bool push,string slug) {
        if(string.IsNullOrWhiteSpace(slug)) return;
        SetStatus((push?"Pushing ":"Pulling ")+slug+"...");
        ThreadPool.QueueUserWorkItem(delegate { try {
            // Only the given instance is transferred. It uses the same duplicate and naming rules
            // as the full transfer.
            string source=push?LibraryRoot(slug,false):LibraryRoot(slug,true), destinationRoot=push?LibraryRoot(slug,true):LibraryRoot(slug,false);
            int copied=0, already=0, conflicts=0;
            foreach(string audio in AudioFiles(source)) {
                string bucket=new DirectoryInfo(Path.GetDirectoryName(audio)).Name;
                string directory=Path.Combine(destinationRoot,bucket);
                Directory.CreateDirectory(directory);
                if(FindIdenticalAudio(destinationRoot,audio)!=null) { already++; continue; }
                // Here a copy that needed a numbered name counts only as a conflict and not as
                // copied.
                string destination=UniqueDestination(directory,Path.GetFileName(audio)); if(!string.Equals(destination,Path.Combine(directory,Path.GetFileName(audio)),StringComparison.OrdinalIgnoreCase)) conflicts++; else copied++;
                File.Copy(audio,destination,false);
            }
            BeginInvoke(new Action(delegate { AnnounceManager((push?"Push complete: ":"Pull complete: ")+copied+" files copied, "+already+" already present, "+conflicts+" conflicts preserved separately."); }));
        } catch(Exception error) { BeginInvoke(new Action(delegate { AnnounceManager((push?"Push failed: ":"Pull failed: ")+error.Message); })); } });
    }

    /// <summary>
    /// The folder is created first so Explorer has something to open. The quotes keep paths with
    /// spaces as one argument.
    /// </summary>
    private void OpenLibraryFolder() { string slug=SelectedLibrarySlug(); if(slug==null) return; string directory=LibraryRoot(slug,libraryLocation.SelectedIndex==1); Directory.CreateDirectory(directory); Process.Start(new ProcessStartInfo("explorer.exe","\""+directory+"\"") { UseShellExecute=true }); }
    private void BrowseCloud() { using(FolderBrowserDialog dialog=new FolderBrowserDialog()) { dialog.Description="Choose the cloud folder used for shared ClippieCom recordings"; if(dialog.ShowDialog(this)==DialogResult.OK) cloudPath.Text=dialog.SelectedPath; } }
    private void SaveCloud() {
        string path=cloudPath.Text.Trim(); if(path.Length==0) { MessageBox.Show(this,"Choose or enter a cloud folder first.","Cloud folder missing"); return; }
        string cloudDirectory=Path.Combine(root,"config"); Directory.CreateDirectory(cloudDirectory);
        // Safe removes line breaks so the path cannot add extra lines to cloud.env.
        File.WriteAllText(Path.Combine(cloudDirectory,"cloud.env"),"CLOUD_PORTABLE_PATH="+Safe(path)+Environment.NewLine,new UTF8Encoding(false));
        // Every instance's .env file also gets the path, so each server reads the same cloud
        // folder.
        foreach(string file in Directory.GetFiles(instancesDirectory,"*.env")) { Dictionary<string,string> values=ReadEnvironment(file); values["CLOUD_PORTABLE_PATH"]=path; WriteEnvironment(file,values); }
        SetStatus("Cloud recording folder saved for all servers.");
    }
    /// <summary>
    /// Variables such as %USERPROFILE% in the saved path are expanded for display.
    /// </summary>
    private void LoadCloudPath() { Dictionary<string,string> values=ReadEnvironment(Path.Combine(root,"config","cloud.env")); cloudPath.Text=Environment.ExpandEnvironmentVariables(Get(values,"CLOUD_PORTABLE_PATH","")); }
    private void RefreshLog() {
        InstanceItem item=logServer.SelectedItem as InstanceItem;
        if(item==null) { logText.Text="No configured server is available."; return; }
        string file=Path.Combine(root,"data",item.Slug,"saved","clippie.log");
        string text;
        try { text=File.Exists(file)?ReadTail(file,250000):"No log has been created for this server yet."; }
        catch(Exception exception) { text="The log is temporarily unavailable while Clippie is updating it. The manager will retry automatically.\r\n\r\n"+exception.Message; }
        // The box is rewritten only when the text changes. While focused the caret stays where it
        // was, clamped to the new length; otherwise it jumps to the end to follow new lines.
        if(text!=logText.Text) { int selection=logText.SelectionStart; logText.Text=text; logText.SelectionStart=logText.Focused?Math.Min(selection,text.Length):text.Length; logText.ScrollToCaret(); }
    }
    /// <summary>
    /// The shared read, write and delete modes let Clippie keep writing while the log is read. The
    /// whole file is read and only its last characters are kept.
    /// </summary>
    private static string ReadTail(string path,int maximum) { using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(StreamReader reader=new StreamReader(stream,Encoding.UTF8,true)) { string value=reader.ReadToEnd(); return value.Length<=maximum?value:value.Substring(value.Length-maximum); } }
    /// <summary>
    /// With nothing selected in the server list, currentSlug is returned.
    /// </summary>
    private string SelectedSlug() { InstanceItem item=servers.SelectedItem as InstanceItem; return item!=null?item.Slug:currentSlug; }
    private void SetStatus(string message) { status.Text=message; status.AccessibleDescription=message; serverStatus.Text=message; serverStatus.AccessibleDescription=message; }
    private static string Safe(string value) { return value.Replace("\r","").Replace("\n",""); }
    /// <summary>
    /// For example, "My Server 2!" becomes "my-server-2": it is lowercased, each run of other
    /// characters becomes "-", and leading and trailing dashes are trimmed.
    /// </summary>
    private static string Slug(string value) { return Regex.Replace(value.ToLowerInvariant(),"[^a-z0-9_-]+","-").Trim('-'); }
    private static string Get(Dictionary<string,string> values,string key,string fallback) { string value; return values.TryGetValue(key,out value)?value:fallback; }
    /// <summary>
    /// The fallback is used both when the key is missing and when its value cannot be parsed.
    /// </summary>
    private static decimal Number(Dictionary<string,string> values,string key,int fallback) { decimal value; return decimal.TryParse(Get(values,key,fallback.ToString()),out value)?value:fallback; }
    /// <summary>
    /// Only "true", in any case, counts as true. A missing key or any other value is false.
    /// </summary>
    private static bool Boolean(Dictionary<string,string> values,string key) { return string.Equals(Get(values,key,"false"),"true",StringComparison.OrdinalIgnoreCase); }
    }
}
