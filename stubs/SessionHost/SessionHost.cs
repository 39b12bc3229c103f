// Stand-in for the Windows session's named objects. Mono shares a named mutex only between the
// AppDomains of one process, so the Manager could never see the mutex that a bot holds in a
// process of its own. This host runs "ClippieCom Manager.exe" in an AppDomain whose
// ApplicationBase is the install folder, and holds Local\ClippieTeamTalkSdkBot-<slug> in its own
// process for each bot stand-in that is alive (run/<slug>.pid in the install folder, written by
// the Start-Clippie.ps1 stand-in), releasing it when that bot ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal static class SessionHost
{
    [STAThread]
    private static int Main(string[] arguments)
    {
        string install = Path.GetFullPath(arguments.Length > 0 ? arguments[0] : ".");
        new Thread(() => HoldBotMutexes(Path.Combine(install, "run"))) { IsBackground = true }.Start();
        AppDomain manager = AppDomain.CreateDomain("ClippieCom Manager", null, new AppDomainSetup { ApplicationBase = install });
        return manager.ExecuteAssembly(Path.Combine(install, "ClippieCom Manager.exe"));
    }

    private static void HoldBotMutexes(string runFolder)
    {
        Dictionary<string, Mutex> held = new Dictionary<string, Mutex>();
        while (true)
        {
            HashSet<string> alive = new HashSet<string>();
            foreach (string pidFile in Directory.Exists(runFolder) ? Directory.GetFiles(runFolder, "*.pid") : new string[0])
            {
                int pid;
                try
                {
                    if (int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) && Directory.Exists("/proc/" + pid))
                        alive.Add(Path.GetFileNameWithoutExtension(pidFile).ToLowerInvariant());
                }
                catch (IOException) { }
            }
            foreach (string slug in alive.Where(slug => !held.ContainsKey(slug)).ToList())
                held[slug] = new Mutex(false, "Local\\ClippieTeamTalkSdkBot-" + slug);
            foreach (string slug in held.Keys.Where(slug => !alive.Contains(slug)).ToList())
            {
                held[slug].Dispose();
                held.Remove(slug);
            }
            Thread.Sleep(250);
        }
    }
}
