/*
 * Updates an installed application folder in place from a zip archive, keeps its config and data
 * folders unchanged, and shows progress in a small window. Main parses "-Key value" arguments and
 * checks the target folder and the archive. Install then extracts the archive, backs up config and
 * data, stops processes running from the target, moves old entries into the backup's
 * replaced-application folder and copies the package in. Static fields carry paths, the backup
 * location and the restart list between these steps, so the catch in Main can put moved entries
 * back, restore config and data, and relaunch instances. SHA-256 comparisons confirm that
 * protected files match the backup before and after the swap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Fentera.ClippieComUpdater {
  internal static class Program {
    /// <summary>
    /// Shared state between Main, Install and the recovery helpers; backup stays null until Install
    /// sets it, which makes both restore methods return at once for earlier failures.
    /// </summary>
    static string root, zip, temp, backup, activity, error;
    static ProgressForm form; static bool testMode;
    [STAThread] static int Main(string[] args) {
      try {
        var options = Parse(args);
        // Surrounding quotes are stripped, so a quoted path is accepted; a missing or blank value
        // falls back to the current directory.
        string requestedRoot = options.ContainsKey("TargetRoot") ? options["TargetRoot"].Trim().Trim('"') : "";
        root = Path.GetFullPath(string.IsNullOrWhiteSpace(requestedRoot) ? Environment.CurrentDirectory : requestedRoot);
        activity = Path.Combine(root, "update.log"); error = Path.Combine(root, "update-error.log");
        zip = Path.GetFullPath(Required(options, "ZipPath"));
        // A bare "-TestMode" parses as an empty value and so leaves test mode off; only the text
        // "true", in any letter case, enables it.
        testMode = options.ContainsKey("TestMode") && string.Equals(options["TestMode"], "true", StringComparison.OrdinalIgnoreCase);
        ValidateTarget(root);
        if(!File.Exists(zip)) throw new FileNotFoundException("The verified update archive is missing.", zip);
        // Keeps only slug-shaped names, so no name can carry quotes or path separators into the
        // restart command. For example "main, Desk-2,main,bad name" gives main and Desk-2.
        restart = !options.ContainsKey("RestartInstances") ? new string[0] : options["RestartInstances"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(IsSlug).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        File.AppendAllText(Path.Combine(root, "update-launch.log"), DateTime.Now.ToString("o")+" Protected updater startup validated. Arguments="+string.Join(" | ", args)+Environment.NewLine);
        // Progress writes to the form, so it must exist before Install runs.
        Application.EnableVisualStyles(); form=new ProgressForm(); form.Show(); Application.DoEvents();
        // A non-numeric ManagerProcessId makes int.Parse throw, which lands in the catch and
        // returns 1.
        Install(options.ContainsKey("ManagerProcessId") ? int.Parse(options["ManagerProcessId"]) : 0); return 0;
      } catch(Exception e){ try{ if(!string.IsNullOrEmpty(error)) File.WriteAllText(error,DateTime.Now.ToString("o")+" Native update failed: "+e); }catch{}
        try{RestoreApplication();}catch{}
        try{RestoreProtected();}catch{}
        try{StartInstances();}catch{}
        if(form!=null){ form.UpdateProgress(0,"Update failed: "+e.Message); if(!testMode) MessageBox.Show(form,"ClippieCom was not updated. "+e.Message,"ClippieCom update failed",MessageBoxButtons.OK,MessageBoxIcon.Error); else form.Close(); }
        return 1; }
    }
    static void Install(int managerPid){
      // The GUID in the name gives each run its own extraction folder.
      temp=Path.Combine(Path.GetTempPath(),"ClippieCom-install-"+Guid.NewGuid().ToString("N")); Progress(10,"Extracting verified update..."); Directory.CreateDirectory(temp); ZipFile.ExtractToDirectory(zip,temp); string source=Path.Combine(temp,"ClippieCom"); ValidateSource(source);
      Progress(20,"Creating independent recovery backup before stopping anything...");
      string backupBase=testMode?Path.Combine(Path.GetTempPath(),"ClippieCom-test-backups"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClippieCom","update-backups");
      // The UTC timestamp, down to milliseconds, names a fresh backup folder for each run.
      backup=Path.Combine(backupBase,DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ")); Directory.CreateDirectory(backup);
      foreach(string d in new[]{"config","data"}) { string p=Path.Combine(root,d); if(Directory.Exists(p)) CopyDirectory(p,Path.Combine(backup,d),true); }
      // Hashes are checked right after copying, so a backup that does not match the live files
      // stops the update before anything is stopped or moved.
      VerifyProtected();
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(backupBase),"last-protected-backup.txt"),backup);
      // Waits at most 60 seconds. A process that has already exited, or an id that does not exist,
      // throws, and the exception is ignored; the update carries on either way.
      Progress(35,"Waiting for Manager to close..."); if(managerPid>0) try{Process.GetProcessById(managerPid).WaitForExit(60000);}catch{}
      // The check is repeated after the kill, because stopped processes may have written to
      // protected files in the meantime.
      StopPathScopedProcesses(); VerifyProtected(); Progress(60,"Replacing application files safely..."); string old=Path.Combine(backup,"replaced-application"); Directory.CreateDirectory(old);
      var expected=new HashSet<string>(Directory.GetFiles(source).Select(Path.GetFileName),StringComparer.OrdinalIgnoreCase);
      // Root files that the package does not contain are moved aside too. Log files and the
      // per-instance start and stop shortcuts stay in place.
      foreach(string f in Directory.GetFiles(root)){ string n=Path.GetFileName(f); if(!expected.Contains(n)&&!n.EndsWith(".log",StringComparison.OrdinalIgnoreCase)&&!n.StartsWith("_Start Clippie ",StringComparison.OrdinalIgnoreCase)&&!n.StartsWith("_Stop Clippie ",StringComparison.OrdinalIgnoreCase)) File.Move(f,Path.Combine(old,n)); }
      // Every root entry with the same name as a package entry is moved aside, so the copies below
      // land on empty names and RestoreApplication can undo them one by one.
      foreach(string e in Directory.GetFileSystemEntries(source)){ string n=Path.GetFileName(e); string target=Path.Combine(root,n); if(new[]{"config","data",".venv"}.Contains(n,StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Package attempted to replace protected content: "+n); if(Directory.Exists(target)) Directory.Move(target,Path.Combine(old,n)); else if(File.Exists(target)) File.Move(target,Path.Combine(old,n)); }
      foreach(string d in Directory.GetDirectories(source)) CopyDirectory(d,Path.Combine(root,Path.GetFileName(d)),true); foreach(string f in Directory.GetFiles(source)) File.Copy(f,Path.Combine(root,Path.GetFileName(f)),true);
      Progress(85,"Verifying recordings and configuration..."); RestoreProtected(); VerifyProtected(); File.WriteAllText(Path.Combine(backup,".verified-success"),DateTime.UtcNow.ToString("o"));
      // A success clears any error log left by an earlier failed run.
      if(File.Exists(error)) File.Delete(error);
      if(!testMode) TryDelete(zip); TryDeleteDirectory(temp); if(!testMode) PruneBackups(backupBase);
      // Holds the final message on screen for 0.8 seconds before the form closes.
      Progress(95,"Restarting ClippieCom..."); StartInstances(); Progress(100,"Update complete. Manager will reopen now."); if(!testMode) Process.Start(new ProcessStartInfo(Path.Combine(root,"ClippieCom Manager.exe")){WorkingDirectory=root,UseShellExecute=true}); System.Threading.Thread.Sleep(800);
      form.Close(); }
    static void ValidateSource(string source){ foreach(string required in new[]{"bin","ClippieCom Manager.exe","ClippieComUpdater.exe","COMMERCIAL_VERSION.txt"}) if(!File.Exists(Path.Combine(source,required)) && !Directory.Exists(Path.Combine(source,required))) throw new InvalidDataException("Update is missing "+required); foreach(string protectedDir in new[]{"config","data",".venv"}) if(Directory.Exists(Path.Combine(source,protectedDir))) throw new InvalidDataException("Update contains protected folder "+protectedDir); }
    static void ValidateTarget(string target){
      if(!Directory.Exists(target)) throw new DirectoryNotFoundException("The ClippieCom target folder does not exist: "+target);
      foreach(string required in new[]{"ClippieCom Manager.exe","COMMERCIAL_VERSION.txt"}) if(!File.Exists(Path.Combine(target,required))) throw new InvalidDataException("The selected folder is not a ClippieCom installation (missing "+required+").");
    }
    /// <summary>
    /// Returns quietly until the application files start being replaced, so a failure before that
    /// (such as a verification that finds protected files changed since the backup) restores
    /// nothing and keeps the newer live files. Otherwise backed-up config and data are copied back
    /// over the live folders.
    /// </summary>
    static void RestoreProtected(){ if(string.IsNullOrEmpty(backup) || !Directory.Exists(Path.Combine(backup,"replaced-application"))) return; foreach(string d in new[]{"config","data"}){ string bp=Path.Combine(backup,d), target=Path.Combine(root,d); if(Directory.Exists(bp)) CopyDirectory(bp,target,true); } }
    /// <summary>
    /// After a failure partway through replacing the application files, puts every entry that was
    /// moved aside back in place of what the package copied under its name.
    /// </summary>
    static void RestoreApplication(){ if(string.IsNullOrEmpty(backup)) return; string old=Path.Combine(backup,"replaced-application"); if(!Directory.Exists(old)) return; foreach(string e in Directory.GetFileSystemEntries(old)){ string target=Path.Combine(root,Path.GetFileName(e)); if(Directory.Exists(target)) Directory.Delete(target,true); else if(File.Exists(target)) File.Delete(target); if(Directory.Exists(e)) Directory.Move(e,target); else File.Move(e,target); } }
    static void VerifyProtected(){
      // Compares each backed-up file with its live copy by hash. A missing or different live file
      // throws; volatile files are skipped, since running instances may rewrite them.
      foreach(string d in new[]{"config","data"}){ string bp=Path.Combine(backup,d); if(!Directory.Exists(bp)) continue; foreach(string s in Directory.GetFiles(bp,"*",SearchOption.AllDirectories)){ string rel=s.Substring(bp.Length).TrimStart(Path.DirectorySeparatorChar); if(IsVolatile(rel)) continue; string t=Path.Combine(root,d,rel); if(!File.Exists(t)||!string.Equals(Hash(s),Hash(t),StringComparison.OrdinalIgnoreCase)) throw new IOException("Protected file verification failed: "+d+"\\"+rel); } }
    }
    /// <summary>
    /// Logs, pid files and anything under a path segment starting ".clippie-" count as volatile.
    /// For example "sessions\.clippie-lock\state.json" returns true.
    /// </summary>
    static bool IsVolatile(string relative){ string name=Path.GetFileName(relative); if(name.EndsWith(".log",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".pid",StringComparison.OrdinalIgnoreCase)) return true; foreach(string part in relative.Split(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)) if(part.StartsWith(".clippie-",StringComparison.OrdinalIgnoreCase)) return true; return false; }
    /// <summary>
    /// Gives 64 uppercase hex characters. The share flags let it read files that other processes
    /// hold open.
    /// </summary>
    static string Hash(string path){ using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-",""); }
    static void CopyDirectory(string source,string destination,bool overwrite){
      Directory.CreateDirectory(destination);
      // Relative paths come from cutting off the source prefix. For example, source C:\a\config
      // and C:\a\config\x\y.json give x\y.json.
      foreach(string directory in Directory.GetDirectories(source,"*",SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(destination,directory.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
      foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){
        string relative=file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar); string target=Path.Combine(destination,relative);
        if(overwrite || !File.Exists(target)){
          // Volatile files go through CopyShared, and IO or access errors on them are logged and
          // skipped instead of aborting the copy.
          if(!IsVolatile(relative)) File.Copy(file,target,overwrite);
          else { try{ CopyShared(file,target); }catch(IOException){ TryLog("Skipped changing operational file during backup: "+file); }catch(UnauthorizedAccessException){ TryLog("Skipped inaccessible operational file during backup: "+file); } }
        }
      }
    }
    static void CopyShared(string source,string destination){ using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.Read)) input.CopyTo(output); }
    static void TryLog(string message){ try{ if(!string.IsNullOrEmpty(activity)) File.AppendAllText(activity,DateTime.Now.ToString("o")+" "+message+Environment.NewLine); }catch{} }
    /// <summary>
    /// The trailing separator limits the match to files inside root, not to a sibling folder whose
    /// name starts the same way. MainModule throws for processes that cannot be inspected, and
    /// those are skipped.
    /// </summary>
    static void StopPathScopedProcesses(){ foreach(var p in Process.GetProcesses()){ try{ string f=p.MainModule.FileName; if(f.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){ p.Kill(); p.WaitForExit(15000); } }catch{} } }
    static string[] restart=new string[0];
    /// <summary>
    /// The list is cleared afterwards, so a later call from the catch in Main starts nothing twice.
    /// An instance is started only when the start script exists.
    /// </summary>
    static void StartInstances(){ foreach(string slug in restart){ string start=Path.Combine(root,"Start-Clippie.ps1"); if(File.Exists(start)){ var p=new ProcessStartInfo("powershell.exe","-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \""+start+"\" -EnvironmentFile \"./config/instances/"+slug+".env\" -InstanceName \""+slug+"\" -Headless"){WorkingDirectory=root,WindowStyle=ProcessWindowStyle.Hidden}; Process.Start(p); } } restart=new string[0]; }
    /// <summary>
    /// Keeps only the most recently written backup folder. With three folders, the two older ones
    /// are deleted; a deletion that fails is ignored.
    /// </summary>
    static void PruneBackups(string baseDir){ foreach(var d in new DirectoryInfo(baseDir).GetDirectories().OrderByDescending(x=>x.LastWriteTimeUtc).Skip(1)) try{d.Delete(true);}catch{} }
    static void TryDelete(string path){ try{ if(File.Exists(path)) File.Delete(path); }catch{} }
    static void TryDeleteDirectory(string path){ try{ if(Directory.Exists(path)) Directory.Delete(path,true); }catch{} }
    static void Progress(int percent,string message){ File.AppendAllText(activity,DateTime.Now.ToString("o")+" NATIVE PROGRESS="+percent+" "+message+Environment.NewLine); form.UpdateProgress(percent,message); Application.DoEvents(); }
    static bool IsSlug(string value){ return value.Length>0 && value.All(c=>char.IsLetterOrDigit(c)||c=='_'||c=='-'); }
    static string Required(Dictionary<string,string> values,string key){ if(!values.ContainsKey(key)||string.IsNullOrWhiteSpace(values[key])) throw new ArgumentException("Missing "+key); return values[key]; }
    /// <summary>
    /// Keys match in any letter case, and a repeated key keeps its last value. A key directly
    /// followed by another key gets an empty value, and loose values are ignored.
    /// </summary>
    static Dictionary<string,string> Parse(string[] args){ var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); for(int i=0;i<args.Length;i++){ if(args[i].StartsWith("-")){ string k=args[i].TrimStart('-'); d[k]=i+1<args.Length&&!args[i+1].StartsWith("-")?args[++i]:""; } } return d; }
  }
  internal sealed class ProgressForm:Form {
    readonly Label label=new Label(); readonly ProgressBar bar=new ProgressBar();
    internal ProgressForm(){ Text="Installing ClippieCom update"; StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; ControlBox=false; ClientSize=new System.Drawing.Size(500,115); label.Dock=DockStyle.Top; label.Height=55; label.Padding=new Padding(12); bar.Dock=DockStyle.Top; bar.Height=28; Controls.Add(bar); Controls.Add(label); }
    /// <summary>
    /// Clamps into the bar's 0 to 100 range, so 120 shows as 100 and -5 as 0.
    /// </summary>
    internal void UpdateProgress(int value,string message){ bar.Value=Math.Max(0,Math.Min(100,value)); bar.AccessibleName="Installation progress, "+bar.Value+" percent"; label.Text=message; label.AccessibleName=message; }
  }
}
