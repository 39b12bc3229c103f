/*
 * Tests for the recordings library, driven through a Manager helper that opens the form, presses
 * buttons and keys, answers dialogs and reads back what was announced. Each test adds servers,
 * writes audio files into a server's saved folder with Manager.Wav or Manager.Mp3, then opens the
 * Recordings page. It then checks the rows listed, the .clippie-sort and .clippie-slots.txt files
 * kept next to the recordings, and the copies made in a cloud folder under Manager.Root. The
 * private helpers turn rows into short "slot name duration" strings and select rows by file name,
 * so the checks read as plain arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ClippieCom.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The cloud folder for these tests sits under Manager.Root, inside the same tree as the
        /// server configs and saved folders.
        /// </summary>
        private static string Cloud { get { return Path.Combine(Manager.Root, "cloud"); } }

        private static string[] Rows(Manager manager)
        {
            // Joins columns 0, 1 and 3 (slot number, file name, duration), so a row reads like "0
            // b-new.mp3 0:03" and column 2 is left out. Names may hold spaces, as in "x (2).wav",
            // so callers that need the name split only on the first space.
            return manager.Get<ListView>("libraryFiles").Items.Cast<ListViewItem>().Select(item => item.SubItems[0].Text + " " + item.SubItems[1].Text + " " + item.SubItems[3].Text).ToArray();
        }

        private static void Select(Manager manager, string name)
        {
            // Sets Selected on every row: true where the name column matches, false elsewhere, so
            // an earlier selection cannot carry into the next button press.
            foreach (ListViewItem item in manager.Get<ListView>("libraryFiles").Items) item.Selected = item.SubItems[1].Text == name;
        }

        /// <summary>
        /// Leaving for the Setup page and coming back makes the Recordings page load again, which
        /// the tests rely on to pick up files and a .clippie-sort value written straight to disk.
        /// </summary>
        private static void ShowRecordings(Manager manager)
        {
            TabControl tabs = manager.Get<TabControl>("tabs");
            tabs.SelectedTab = manager.Get<TabPage>("setupPage");
            tabs.SelectedTab = manager.Get<TabPage>("libraryPage");
        }

        private static void UseCloud(Manager manager)
        {
            // Saving the folder writes CLOUD_PORTABLE_PATH into config/cloud.env and into each
            // instance's .env, as the cloud tests check.
            manager.Get<TextBox>("cloudPath").Text = Cloud;
            manager.Button("Save cloud folder");
        }

        private static string[] Slots(string slug)
        {
            // One line per slot, starting at slot 0; "-" marks an empty slot, as the move and
            // delete steps show.
            return File.ReadAllLines(Manager.Saved(slug, ".clippie-slots.txt"));
        }

        [Fact]
        public void RecordingsAreListedWithDurationsAndSorted()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                Manager.Wav(Manager.Saved("alpha", "clips/a-old.wav"), 3);
                // a-old is dated an hour back, so under date order it comes after b-new however
                // fast the two files were written.
                File.SetLastWriteTimeUtc(Manager.Saved("alpha", "clips/a-old.wav"), DateTime.UtcNow.AddHours(-1));
                Manager.Mp3(Manager.Saved("alpha", "recordings/b-new.mp3"), 115);
                ShowRecordings(manager);
                // The default order is by date, newest first, and the slot column follows list
                // position, so b-new is 0 and a-old is 1.
                Assert.Equal(new[] { "0 b-new.mp3 0:03", "1 a-old.wav 0:03" }, Rows(manager));
                // Index 1 is alphabetical order. Changing it re-sorts at once and stores the word
                // "alphabetical" in that server's .clippie-sort.
                manager.Get<ComboBox>("librarySort").SelectedIndex = 1;
                Assert.Equal(new[] { "0 a-old.wav 0:03", "1 b-new.mp3 0:03" }, Rows(manager));
                Assert.Equal("alphabetical", File.ReadAllText(Manager.Saved("alpha", ".clippie-sort")));
                // Alt+2 picks date order from the keyboard. Key returns true when the form handled
                // the press, and the choice is announced and stored as "date".
                Assert.True(manager.Key(Keys.Alt | Keys.D2));
                Assert.Equal("Recordings sorted by Date, newest first.", manager.Announced);
                Assert.Equal("date", File.ReadAllText(Manager.Saved("alpha", ".clippie-sort")));
                Assert.Equal(new[] { "0 b-new.mp3 0:03", "1 a-old.wav 0:03" }, Rows(manager));
                // The order kept on disk wins over the list's own choice when it is read again.
                File.WriteAllText(Manager.Saved("alpha", ".clippie-sort"), "custom");
                ShowRecordings(manager);
                // The stored word "custom" selects the "Custom slot order" entry.
                Assert.Equal("Custom slot order", manager.Get<ComboBox>("librarySort").Text);
            });
        }

        [Fact]
        public void RecordingsMoveToSlotsAndSlotLinesFollowRenameAndDelete()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                Manager.Wav(Manager.Saved("alpha", "clips/a-old.wav"), 1);
                File.SetLastWriteTimeUtc(Manager.Saved("alpha", "clips/a-old.wav"), DateTime.UtcNow.AddHours(-1));
                Manager.Wav(Manager.Saved("alpha", "clips/b-new.wav"), 2);
                ShowRecordings(manager);
                Select(manager, "b-new.wav");
                // The answer is given before the button that opens the dialog. 100 is outside 0
                // through 99, so the move is refused with a dialog and nothing moves.
                manager.Dialogs.Answer("Move recording", "100");
                manager.Button("Move to slot");
                Assert.Equal("Invalid slot: Enter a slot from 0 through 99.", manager.Dialogs.Seen.Last());
                manager.Dialogs.Answer("Move recording", "3");
                manager.Button("Move to slot");
                // Moving b-new to slot 3 writes a full slot list: a-old keeps slot 0, slots 1 and
                // 2 become "-", and the sort switches to custom so the rows show the slot numbers
                // 0 and 3.
                Assert.Equal(new[] { "clips/a-old.wav", "-", "-", "clips/b-new.wav" }, Slots("alpha"));
                Assert.Equal("custom", File.ReadAllText(Manager.Saved("alpha", ".clippie-sort")));
                Assert.Equal(new[] { "0 a-old.wav 0:01", "3 b-new.wav 0:02" }, Rows(manager));

                Select(manager, "b-new.wav");
                // The typed name "re:named.mp3" becomes re-named.wav: the colon turns into a
                // hyphen and the file keeps its own extension. Slot 3's line follows the new name.
                manager.Dialogs.Answer("Rename recording", "re:named.mp3");
                manager.Button("Rename");
                Assert.Equal("clips/re-named.wav", Slots("alpha")[3]);
                Assert.True(File.Exists(Manager.Saved("alpha", "clips/re-named.wav")));

                // Ctrl+F12 moves the keyboard slot pages forward to page 2 (slots 10 through 19),
                // and Ctrl+Shift+F11 brings libraryPageIndex back to 0.
                Assert.True(manager.Key(Keys.Control | Keys.F12));
                Assert.Equal("Keyboard slot page 2, slots 10 through 19. The recordings list still shows every file.", manager.Announced);
                Assert.True(manager.Key(Keys.Control | Keys.Shift | Keys.F11));
                Assert.Equal(0, manager.Get<int>("libraryPageIndex"));
                // With Alt added, the same keys page the delete shortcuts separately. Paging back
                // to page 1 makes F1 slot 0, so F4 below deletes slot 3 and F2 asks for slot 1.
                Assert.True(manager.Key(Keys.Control | Keys.Alt | Keys.Shift | Keys.F12));
                Assert.Equal("Delete shortcuts page 2, slots 10 through 19.", manager.Announced);
                Assert.True(manager.Key(Keys.Control | Keys.Alt | Keys.Shift | Keys.F11));

                // Yes is given for the delete confirmation before the shortcut is pressed.
                manager.Dialogs.Answer("Delete recording", "Yes");
                Assert.True(manager.Key(Keys.Control | Keys.Alt | Keys.Shift | Keys.F4));
                Assert.Equal("Deleted slot 3, re-named.wav, from alpha.", manager.Announced);
                // A deleted slot's line becomes "-" rather than being removed, so later slots keep
                // their numbers.
                Assert.Equal(new[] { "clips/a-old.wav", "-", "-", "-" }, Slots("alpha"));
                Assert.True(manager.Key(Keys.Control | Keys.Alt | Keys.Shift | Keys.F2));
                Assert.Equal("Slot 1 is empty for alpha.", manager.Announced);

                Select(manager, "a-old.wav");
                manager.Dialogs.Answer("Delete recording", "Yes");
                manager.Button("Delete");
                // Deleting through the button removes the file itself, and the list ends up empty.
                Assert.False(File.Exists(Manager.Saved("alpha", "clips/a-old.wav")));
                Assert.Empty(Rows(manager));
            });
        }

        [Fact]
        public void CloudFolderIsSavedAndOneRecordingIsPushedAndPulled()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                manager.AddServer("Beta");
                UseCloud(manager);
                // Saving the cloud folder writes the same line into cloud.env and adds it to every
                // server's .env, here alpha and beta.
                Assert.Equal("CLOUD_PORTABLE_PATH=" + Cloud, File.ReadAllText(Path.Combine(Manager.Root, "config", "cloud.env")).Trim());
                foreach (string slug in new[] { "alpha", "beta" })
                    Assert.Contains("CLOUD_PORTABLE_PATH=" + Cloud, File.ReadAllLines(Path.Combine(Manager.Root, "config", "instances", slug + ".env")));

                // The cloud copy goes to data/alpha/saved/clips/x.wav under the cloud folder, the
                // same layout as the local saved folder.
                Manager.Wav(Manager.Saved("alpha", "clips/x.wav"), 1, 1);
                manager.Get<ComboBox>("libraryInstance").SelectedIndex = 0;
                ShowRecordings(manager);
                Select(manager, "x.wav");
                manager.Button("Push to cloud");
                Assert.Equal("Pushed x.wav.", manager.Announced);
                // Pushing the same file again is reported as already present and nothing is
                // copied.
                manager.Button("Push to cloud");
                Assert.Equal("That recording is already present at the destination.", manager.Announced);
                // x.wav is rewritten with a different last argument. Because a cloud x.wav already
                // exists, the push keeps both by naming the new copy "x (2).wav".
                Manager.Wav(Manager.Saved("alpha", "clips/x.wav"), 1, 2);
                manager.Button("Push to cloud");
                Assert.Equal("Pushed x (2).wav.", manager.Announced);
                // The location is still local, so pull is refused with a dialog and nothing is
                // announced.
                manager.Button("Pull from cloud");
                Assert.Equal("Wrong location: Choose a cloud recording to pull.", manager.Dialogs.Seen.Single());

                manager.Get<ComboBox>("libraryLocation").SelectedIndex = 1;
                // Location index 1 lists the cloud copies. The slot number and the " 0:01"
                // duration are removed and the names sorted, because the row order is not the
                // point here.
                Assert.Equal(new[] { "x (2).wav", "x.wav" }, Rows(manager).Select(row => row.Split(new[] { ' ' }, 2)[1].Replace(" 0:01", "")).OrderBy(name => name));
                Select(manager, "x.wav");
                // Pulling the cloud x.wav into alpha, where a different x.wav already exists,
                // saves it as x (2).wav. The bytes are compared to show that the pulled copy is
                // the cloud file.
                manager.Button("Pull from cloud");
                Assert.Equal("Pulled x (2).wav.", manager.Announced);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Cloud, "data", "alpha", "saved", "clips", "x.wav")), File.ReadAllBytes(Manager.Saved("alpha", "clips/x (2).wav")));
            });
        }

        [Fact]
        public void LibrariesArePortedToAndFromTheCloud()
        {
            Manager.Run(manager =>
            {
                manager.AddServer("Alpha");
                manager.AddServer("Beta");
                manager.Get<ComboBox>("libraryInstance").SelectedIndex = 0;
                manager.Menu("Cloud", "Push selected library to cloud");
                // Library pushes run in the background, so WaitFor polls the announcement. Without
                // a cloud folder the push of alpha fails with this message.
                Assert.True(manager.WaitFor(() => manager.Announced == "Push alpha failed: Set up a cloud recording folder first."));

                UseCloud(manager);
                string cloudAlpha = Path.Combine(Cloud, "data", "alpha", "saved");
                Manager.Wav(Manager.Saved("alpha", "clips/one.wav"), 1, 1);
                Manager.Wav(Manager.Saved("alpha", "clips/two.wav"), 1, 2);
                // The cloud already holds old-two.wav, written with the same last argument as
                // local two.wav. The push counts it as renamed and moves it to clips/two.wav
                // instead of copying again, so only one.wav is added.
                Manager.Wav(Path.Combine(cloudAlpha, "recordings", "old-two.wav"), 1, 2);
                File.WriteAllText(Manager.Saved("alpha", ".clippie-sort"), "alphabetical");
                manager.Menu("Cloud", "Push selected library to cloud");
                Assert.Equal("Pushing selected library to ClippieCloud.", manager.Announced);
                Assert.True(manager.WaitFor(() => manager.Announced == "Push alpha complete: 1 added, 0 already present, 1 renamed."));
                Assert.True(File.Exists(Path.Combine(cloudAlpha, "clips", "two.wav")) && !File.Exists(Path.Combine(cloudAlpha, "recordings", "old-two.wav")));
                // The library's .clippie-sort file travels with the push.
                Assert.Equal("alphabetical", File.ReadAllText(Path.Combine(cloudAlpha, ".clippie-sort")));

                Manager.Wav(Manager.Saved("beta", "clips/three.wav"), 1, 3);
                manager.Menu("Cloud", "Push all libraries to cloud");
                // Push all: beta's three.wav is added, and alpha's one.wav and two.wav are already
                // present, so the counts are 1, 2 and 0.
                Assert.True(manager.WaitFor(() => manager.Announced == "Push all complete: 1 added, 2 already present, 0 renamed to match."));
                Manager.Wav(Path.Combine(Cloud, "data", "beta", "saved", "clips", "four.wav"), 1, 4);
                manager.Menu("Cloud", "Pull all libraries from cloud");
                // four.wav is new in beta's cloud folder and comes down, while one, two and three
                // are already local, giving 1 added and 3 present.
                Assert.True(manager.WaitFor(() => manager.Announced == "Pull all complete: 1 added, 3 already present, 0 renamed to match."));
                Assert.True(File.Exists(Manager.Saved("beta", "clips/four.wav")));
                manager.Menu("Cloud", "Pull selected library from cloud");
                // Pulling only alpha finds both of its files already present.
                Assert.True(manager.WaitFor(() => manager.Announced == "Pull alpha complete: 0 added, 2 already present, 0 renamed."));
            });
        }
    }
}
