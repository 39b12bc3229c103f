using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ClippieCom.Tests
{
    /// <summary>
    /// Answers the modal dialogs of the thread it was made on: each answer is a DialogResult
    /// name for a message box or the text for a prompt; none cancels. Every dialog is recorded
    /// as "caption: message".
    /// </summary>
    public sealed class DialogAnswerer : MarshalByRefObject
    {
        public readonly Queue<string> Answers = new Queue<string>();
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
                    string answer = Answers.Count > 0 ? Answers.Dequeue() : null;
                    FieldInfo message = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    TextBox input = open.Controls.OfType<TextBox>().FirstOrDefault();
                    Seen.Add(open.Text + ": " + (message != null ? message.GetValue(open) : string.Join(" ", open.Controls.OfType<Label>().Select(label => label.Text))));
                    if (message == null && input != null && answer != null) { input.Text = answer; open.DialogResult = DialogResult.OK; }
                    else open.DialogResult = answer == null || message == null ? DialogResult.Cancel : (DialogResult)Enum.Parse(typeof(DialogResult), answer);
                }
            };
            timer.Start();
        }

        public void Stop() { timer.Dispose(); }
    }

    /// <summary>
    /// The Manager's own window, made as Program.Main makes it, in the test's install folder
    /// (the test output, which holds the Manager's exe). Private members are reached by reflection.
    /// </summary>
    internal sealed class Manager : IDisposable
    {
        internal static readonly string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        internal static readonly Assembly Program = Assembly.LoadFrom(Path.Combine(Root, "ClippieCom Manager.exe"));
        internal readonly Form Form;
        internal readonly DialogAnswerer Dialogs = new DialogAnswerer();

        /// <summary>Runs a test on an STA thread of its own, as the Manager's UI thread.</summary>
        internal static void Run(Action<Manager> test, bool licensed = false, Action before = null)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    Reset();
                    if (before != null) before();
                    using (Manager manager = new Manager())
                    {
                        if (licensed) manager.Set("licensed", true);
                        manager.Form.Show();
                        manager.Pump(300);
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
            foreach (string folder in new[] { "config", "data", "cloud" })
                if (Directory.Exists(Path.Combine(Root, folder))) Directory.Delete(Path.Combine(Root, folder), true);
            foreach (string file in Directory.GetFiles(Root, "_* Clippie *.cmd").Concat(Directory.GetFiles(Root, "*.log")))
                File.Delete(file);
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

        /// <summary>Presses a key combination as the window receives it.</summary>
        internal bool Key(Keys keys)
        {
            return (bool)Call("ProcessCmdKey", new Message(), keys);
        }

        /// <summary>Clicks the button or menu item with this text, wherever it is.</summary>
        internal void Click(string text)
        {
            ToolStripMenuItem item = Get<MenuStrip>("mainMenu").Items.Cast<ToolStripMenuItem>().SelectMany(All).FirstOrDefault(entry => entry.Text.Replace("&", "") == text);
            if (item != null) { item.PerformClick(); return; }
            Controls(Form).OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        private static IEnumerable<ToolStripMenuItem> All(ToolStripMenuItem item)
        {
            return new[] { item }.Concat(item.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(All));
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
            Click("Save server");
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
