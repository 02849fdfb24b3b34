/*
 * Each test builds a Sandbox, registers products under setup keys with a version and an ID value,
 * and runs the real program against StandIn. It then checks the HTML page, the settings files and
 * StandIn's request log that the run left behind. RunWindow finds the window by a fragment of its
 * title and passes its handle and height to the optional callback. Runs within one sandbox share
 * their settings, so their order matters.
 */
using System.IO;
using Xunit;

namespace CresusUpdater.Tests
{
    /// <summary>
    /// The update check, the window, the news page, the server's messages, telemetry and the
    /// single instance, each through the start command against the stand-in server.
    /// </summary>
    public class UpdateCheckTests
    {
        const string Compta = @"Cresus\Setup";
        const string Salaires = @"Cresus Salaires\Setup";

        // Characters 19 to 21 count the months since January 2000 until the update right ends:
        // 400 gives May 2033 (valid), 240 January 2020 (expired).
        internal const string ValidID = "12300-90-01-0001-00400AB";
        const string ExpiredID = "12300-10-01-0001-00240AB";

        [Fact]
        public void ListPageNamesEachProductWithVersionsAndUpdateRight()
        {
            var box = new Sandbox ();
            box.Register (Compta, "13.2.005", "InstallID", ValidID);
            box.Register (Salaires, "14.1.000", "InstallID", ExpiredID);
            // With the news marked as seen, the run goes straight to the list page rather than the
            // news page, as NewsPageIsShownOncePerID shows.
            box.SeeNews ();

            var (code, _) = box.RunWindow ("Mises", null, "-force-update");

            string page = File.ReadAllText (box.PagePath);
            Assert.Equal (0, code);
            Assert.Contains ("Des mises à jour sont disponibles", page);
            Assert.Contains ("Crésus Comptabilité", page);
            Assert.Contains ("13.2.005, nouvelle version 13.5.010", page);
            Assert.Contains ("Droit aux mises à jour valable jusqu'au", page);
            Assert.Contains ("\"Mettre à jour le logiciel\"", page);
            Assert.Contains ("Crésus Salaires", page);
            Assert.Contains ("14.1.000, nouvelle version 14.2.001", page);
            Assert.Contains ("Droit aux mises à jour échu depuis le", page);
            Assert.Contains ("\"Acheter une mise à jour\"", page);
            // Each product is recorded in the settings as rec:name|installed version|newer
            // version|.
            Assert.Contains ("rec:Compta|13.2.005|13.5.010|", box.Settings);

            // Where page.html can't be written, the list is shown all the same.
            File.Delete (box.PagePath);
            // A directory in the page's place makes writing page.html fail, yet the run must still
            // show the window and exit with 0.
            Directory.CreateDirectory (box.PagePath);
            (code, _) = box.RunWindow ("Mises", null, "-force-update");
            Assert.Equal (0, code);
        }

        [Fact]
        public void WarnModeChosenInTheWindowIsSavedAndReadBack()
        {
            var box = new Sandbox ();
            box.Register (Compta, "13.2.005", "InstallID", ValidID);
            box.SeeNews ();

            // With one product the window is 152 pixels lower; the second radio button sits
            // 22 pixels above its bottom.
            box.RunWindow ("Mises", (window, height) => Sandbox.Click (window, 20, height - 22), "-force-update");
            // The click selects the second choice, which the run saves as WarnOnlyOnNewUpdates.
            Assert.Contains ("warn-mode:WarnOnlyOnNewUpdates", box.Settings);

            // Closed untouched, the window saves what it read.
            box.RunWindow ("Mises", null, "-force-update");
            // This second run has no click, so keeping the value proves the window loaded the
            // saved mode instead of resetting it.
            Assert.Contains ("warn-mode:WarnOnlyOnNewUpdates", box.Settings);
        }

        [Fact]
        public void NewsPageIsShownOncePerID()
        {
            var box = new Sandbox ();
            box.Register (Compta, "13.2.005", "InstallID", ValidID);

            box.RunWindow ("Mises", null, "-force-update");
            // Without SeeNews the first run shows the news page, stores its notification id in
            // MoreSettings and writes no page.html.
            Assert.Contains ("notification-id\t2026-12-01", box.MoreSettings);
            Assert.False (File.Exists (box.PagePath), "the news page takes the place of the list");

            box.RunWindow ("Mises", null, "-force-update");
            Assert.True (File.Exists (box.PagePath), "the list follows once the news was seen");
        }

        [Fact]
        public void ServerMessageIsShownInTheMessagePage()
        {
            var box = new Sandbox ();
            box.Register (Compta, "13.2.005", "InstallID", ValidID);
            // With this second product, read from a value named ID, the run fetches
            // updater-message.htm and stores * as the notification id, ahead of both news and
            // list.
            box.Register (@"Cresus Documents\Setup", "4.1.000", "ID", ValidID);

            box.RunWindow ("Mises", null, "-force-update");

            Assert.True (StandIn.Logged ("GET /load/updater-message.htm"));
            Assert.Contains ("notification-id\t*", box.MoreSettings);
            Assert.False (File.Exists (box.PagePath), "the message comes before anything else");
        }

        [Fact]
        public void TelemetrySendsProductsAndUploadsHistory()
        {
            var box = new Sandbox ();
            box.Register (Compta, "13.2.005", "InstallID", "TELEMETRY-TEST-ID");
            box.SeeNews (today: true);

            string history = Path.Combine (box.AppData, "History");
            Directory.CreateDirectory (history);
            // a.history is complete, and its upload must drop the name attribute while keeping
            // size and mark. b.history stops mid-element and is expected to stay untouched.
            File.WriteAllText (Path.Combine (history, "a.history"),
                "<?xml version=\"1.0\"?>\n<FileDescription version=\"1\">\n  <File name=\"secret.crp\"  size=\"12\" mark=\"history-test\"/>\n</FileDescription>\n");
            File.WriteAllText (Path.Combine (history, "b.history"), "<FileDescription version=\"1\"><File name=\"cut.crp\"");

            var (code, _) = box.Run ();

            // StandIn stores each telemetry POST as a file, and joining them lets one Contains
            // check cover every post.
            string posts = string.Join ("\n", System.Array.ConvertAll (Directory.GetFiles (StandIn.Telemetry), File.ReadAllText));
            Assert.Equal (0, code);
            Assert.Contains ("<Product type=\"compta\" ver=\"13.2.005\" lic=\"TELEMETRY-TEST-ID\"/>", posts);
            Assert.Contains ("<FileDescription version=\"1\"><File size=\"12\" mark=\"history-test\"/></FileDescription>", posts);
            Assert.False (File.Exists (Path.Combine (history, "a.history")), "an uploaded file is deleted");
            Assert.True (File.Exists (Path.Combine (history, "b.history")), "an incomplete file is neither sent nor deleted");
        }

        [Fact]
        public void SecondInstanceExitsAtOnce()
        {
            var box = new Sandbox ();

            // The callback runs while the first instance's window is open, so the nested run finds
            // an instance already running, prints Already running and exits with 0.
            box.RunWindow ("Mises", (window, height) =>
            {
                var (code, output) = box.Run ("-force-update");
                Assert.Equal (0, code);
                Assert.Contains ("Already running", output);
            }, "-force-update");
        }
    }
}
