/*
 * Tests a config-driven file watcher by writing an XML config into a fresh temporary directory,
 * building a WatcherHandler from it, and checking its running flag, files written by its hook
 * commands, and its placeholder filling. Each test gets its own directory, which is deleted
 * afterwards. Because watcher events arrive on other threads, results are polled with WaitFor. A
 * message box that is expected to appear is closed by a background task that is started before the
 * step that shows it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Awaiting the boxes was seen to hang the close of a box shown on a watcher thread under Mono.
#pragma warning disable xUnit1031

namespace FolderPwner.Tests {
    public class WatcherHandlerTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public WatcherHandlerTests() {
            Directory.CreateDirectory(dir);
        }

        public void Dispose() {
            // The recursive delete also removes the config and the marker files.
            Directory.Delete(dir, true);
        }

        private WatcherHandler Start(string xml) {
            string file = Path.Combine(dir, "config.xml");
            File.WriteAllText(file, xml);
            return new WatcherHandler(file);
        }

        private static bool WaitFor(Func<bool> condition) {
            // This polls up to 100 times, 50 ms apart, for about 5 seconds. The final call below
            // still counts a condition that became true after the last sleep.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        // Closes the next message box from another thread, as its user would.
        private static Task<bool> CloseBox() {
            return Task.Run(() => {
                // This returns false instead of hanging when no box appears, so the caller's
                // assertion fails.
                if (!WaitFor(() => Application.OpenForms.Count > 0))
                    return false;
                Form box = Application.OpenForms[0];
                // Invoke runs Close on the thread that owns the box, not on this pool thread.
                box.Invoke((Action)box.Close);
                return true;
            });
        }

        [Fact]
        public void HooksRunForMatchingFilesOfTheirOwnChangeType() {
            string created = Path.Combine(dir, "created.mark"), again = Path.Combine(dir, "again.mark");
            string deleted = Path.Combine(dir, "deleted.mark");
            // The redirect can create the file before echo writes to it, so an empty file does not
            // yet count as marked.
            Func<string, bool> marked = file => File.Exists(file) && File.ReadAllText(file) != "";
            // A trailing separator on the path, and two hooks of one type that run once each.
            WatcherHandler wh = Start("<config><watcher><path>" + dir + Path.DirectorySeparatorChar + "</path><filter>*.txt</filter>"
                + "<hook type=\"Created\"><system>echo x >> " + created + "</system></hook>"
                + "<hook type=\"Created\"><system>echo x >> " + again + "</system></hook>"
                + "<hook type=\"Deleted\"><system>echo x >> " + deleted + "</system></hook></watcher>"
                + "<watcher><path>" + Path.Combine(dir, "missing") + "</path></watcher></config>");
            // This is still true although the second watcher's directory is missing, because that
            // watcher has no hooks; compare the missing-directory case with a hook below.
            Assert.True(wh.running);

            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            Assert.True(WaitFor(() => marked(created) && marked(again)));
            // The file b.dat does not match *.txt, so the Single checks below would catch any hook
            // run for it.
            File.WriteAllText(Path.Combine(dir, "b.dat"), "");
            File.Delete(Path.Combine(dir, "a.txt"));
            Assert.True(WaitFor(() => marked(deleted)));
            // Each marker must hold one line, so each hook ran once and only for its own change
            // type.
            Assert.Single(File.ReadAllLines(created));
            Assert.Single(File.ReadAllLines(again));
            Assert.Single(File.ReadAllLines(deleted));
        }

        [Fact]
        public void PlaceholdersAreFilledAndOldOnesOnlyForARename() {
            WatcherHandler wh = Start("<config/>");
            string text = "%name% %path% %oldName% %oldPath%";
            // With no rename argument, the old placeholders are left as they are, and %path% joins
            // "/w" and "b.txt".
            Assert.Equal("b.txt /w/b.txt %oldName% %oldPath%",
                wh.parseKeywords(text, new FileSystemEventArgs(WatcherChangeTypes.Created, "/w", "b.txt"), null));
            RenamedEventArgs rename = new RenamedEventArgs(WatcherChangeTypes.Renamed, "/w", "b.txt", "a.txt");
            Assert.Equal("b.txt /w/b.txt a.txt /w/a.txt", wh.parseKeywords(text, rename, rename));
        }

        [Fact]
        public void BadConfigBadTypeAndFailingCommandShowABoxAndEndTheProgram() {
            // The box task starts before Start, because Start is expected to show the box itself.
            Task<bool> box = CloseBox();
            Assert.False(Start("<config><watcher>").running);
            Assert.True(box.Result);

            box = CloseBox();
            Assert.False(Start("<config><watcher><path>" + dir + "</path><hook type=\"Bogus\"/></watcher></config>").running);
            Assert.True(box.Result);

            box = CloseBox();
            Assert.False(Start("<config><watcher><path>" + Path.Combine(dir, "missing") + "</path><hook type=\"Created\"/></watcher></config>").running);
            Assert.True(box.Result);

            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing only at the empty test directory, this test relies on the echo
            // hook failing.
            Environment.SetEnvironmentVariable("PATH", dir);
            try {
                WatcherHandler wh = Start("<config><watcher><path>" + dir + "</path>"
                    + "<hook type=\"Created\"><system>echo</system></hook></watcher></config>");
                Assert.True(wh.running);
                // This config is valid and shows no box at start, so the box is expected when the
                // hook runs on the new file.
                box = CloseBox();
                File.WriteAllText(Path.Combine(dir, "a.txt"), "");
                Assert.True(box.Result);
                Assert.True(WaitFor(() => !wh.running));
            } finally {
                // PATH is restored in finally so that a failed assertion does not leave the
                // process with the narrowed PATH.
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }
    }
}
