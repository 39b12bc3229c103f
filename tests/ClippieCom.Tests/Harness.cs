using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ClippieCom.Tests
{
    /// <summary>
    /// Answers the modal dialogs of the thread it was made on. An answer is given for a caption:
    /// a DialogResult name for a message box, or the text for a prompt; a dialog with no answer
    /// is cancelled. Every dialog is recorded as "caption: message".
    /// </summary>
    public sealed class DialogAnswerer : MarshalByRefObject
    {
        public readonly List<KeyValuePair<string, string>> Answers = new List<KeyValuePair<string, string>>();
        public readonly List<string> Seen = new List<string>();
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        public DialogAnswerer()
        {
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!open.Modal || !answered.Add(open)) continue;
                    int index = Answers.FindIndex(entry => entry.Key == open.Text);
                    string answer = index < 0 ? null : Answers[index].Value;
                    if (index >= 0) Answers.RemoveAt(index);
                    FieldInfo message = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    TextBox input = open.Controls.OfType<TextBox>().FirstOrDefault();
                    Seen.Add(open.Text + ": " + (message != null ? message.GetValue(open) : string.Join(" ", open.Controls.OfType<Label>().Select(label => label.Text))));
                    if (message == null && input != null && answer != null) { input.Text = answer; open.DialogResult = DialogResult.OK; }
                    else open.DialogResult = answer == null || message == null ? DialogResult.Cancel : (DialogResult)Enum.Parse(typeof(DialogResult), answer);
                }
            };
            timer.Start();
        }

        public void Answer(string caption, string answer) { Answers.Add(new KeyValuePair<string, string>(caption, answer)); }

        public void Stop() { timer.Dispose(); }
    }

    /// <summary>
    /// The Manager's own window, made as Program.Main makes it, in the test's install folder
    /// (the test output, which holds the Manager's exe). Private members are reached by reflection.
    /// </summary>
    internal sealed class Manager : IDisposable
    {
        internal static readonly string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Root, "../../../../../stubs"));
        internal static readonly Assembly Program = Assembly.LoadFrom(Path.Combine(Root, "ClippieCom Manager.exe"));
        internal readonly Form Form;
        internal readonly DialogAnswerer Dialogs = new DialogAnswerer();

        /// <summary>Runs a test on an STA thread of its own, as the Manager's UI thread.</summary>
        internal static void Run(Action<Manager> test, bool licensed = false, bool reset = true, Action before = null)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    if (reset) Reset();
                    if (before != null) before();
                    using (Manager manager = new Manager())
                    {
                        if (licensed) manager.Set("licensed", true);
                        manager.Form.Show();
                        // The automatic update check ends before the test begins, so its answer
                        // never lands in the middle of one.
                        Assert.True(manager.WaitFor(() => manager.Status != "Checking for updates...", 20000));
                        manager.Dialogs.Seen.Clear();
                        test(manager);
                    }
                }
                catch (Exception error) { failure = error; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>Removes what an earlier test left in the install folder.</summary>
        internal static void Reset()
        {
            foreach (string folder in new[] { "config", "data", "cloud", "run" })
                if (Directory.Exists(Path.Combine(Root, folder))) Directory.Delete(Path.Combine(Root, folder), true);
            foreach (string file in Directory.GetFiles(Root, "_* Clippie *.cmd").Concat(Directory.GetFiles(Root, "*.log")))
                File.Delete(file);
            // The bot's scripts stand in the installation beside the Manager.
            foreach (string script in new[] { "Start-Clippie.ps1", "Stop-Clippie.ps1" })
                File.Copy(Path.Combine(Stubs, script), Path.Combine(Root, script), true);
        }

        private Manager()
        {
            Form = (Form)Activator.CreateInstance(Program.GetType("Fentera.ClippieCom.ManagerForm"), true);
        }

        internal object Call(string name, params object[] arguments)
        {
            MethodInfo method = Form.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .First(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length);
            try { return method.Invoke(method.IsStatic ? null : Form, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        internal T Get<T>(string field)
        {
            return (T)Form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        internal void Set(string field, object value)
        {
            Form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        /// <summary>Presses a key in one control, as its KeyDown handlers receive it.</summary>
        internal static void KeyDown(Control control, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>Presses a key combination as the window receives it.</summary>
        internal bool Key(Keys keys)
        {
            return (bool)Call("ProcessCmdKey", new Message(), keys);
        }

        /// <summary>Clicks a menu item by its path from the menu bar, as "Help", "Check for updates".</summary>
        internal void Menu(params string[] path)
        {
            ToolStripItemCollection items = Get<MenuStrip>("mainMenu").Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                if (item != null) item.ShowDropDown();
                item = items.OfType<ToolStripMenuItem>().First(entry => entry.Text.Replace("&", "") == text);
                items = item.DropDownItems;
            }
            item.PerformClick();
            Get<MenuStrip>("mainMenu").Items.OfType<ToolStripMenuItem>().ToList().ForEach(entry => entry.HideDropDown());
        }

        /// <summary>Shows the page that holds the button with this text, then clicks it.</summary>
        internal void Button(string text)
        {
            Button button = Controls(Form).OfType<Button>().First(candidate => candidate.Text == text);
            Control page = button;
            while (!(page is TabPage)) page = page.Parent;
            Get<TabControl>("tabs").SelectedTab = (TabPage)page;
            button.PerformClick();
        }

        internal static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Controls(child)) yield return inner;
            }
        }

        internal string Status { get { return Get<Label>("status").Text; } }

        internal string Announced { get { return Get<Label>("announcementStatus").Text; } }

        internal static string Saved(string slug, string relative = "")
        {
            return Path.Combine(Root, "data", slug, "saved", relative);
        }

        /// <summary>The command that the Manager left for the instance's bot, or null.</summary>
        internal static string Sent(string slug)
        {
            string file = Saved(slug, ".clippie-manager-command");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>The mutex a running instance holds, as its bot holds it on Windows.</summary>
        internal static Mutex Running(string slug)
        {
            return new Mutex(false, "Local\\ClippieTeamTalkSdkBot-" + slug);
        }

        /// <summary>A 16-bit mono PCM WAV of the given length, filled with one byte value.</summary>
        internal static void Wav(string path, int seconds, byte fill = 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int bytes = 16000 * seconds;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + bytes);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(16000);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(bytes);
                writer.Write(Enumerable.Repeat(fill, bytes).ToArray());
            }
        }

        /// <summary>MPEG-1 Layer III frames at 128 kbps and 44.1 kHz: 417 bytes, 1152 samples each.</summary>
        internal static void Mp3(string path, int frames)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90;
            File.WriteAllBytes(path, Enumerable.Range(0, frames).SelectMany(index => frame).ToArray());
        }

        internal void Pump(int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        }

        internal bool WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Fills the Setup form and saves the server, as a user does.</summary>
        internal void AddServer(string label, string host = "tt.example", string user = "bot")
        {
            Call("NewServer");
            Get<TextBox>("instanceName").Text = label;
            Get<TextBox>("host").Text = host;
            Get<TextBox>("username").Text = user;
            Button("Save server");
        }

        public void Dispose()
        {
            Dialogs.Stop();
            Set("exitRequested", true);
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
