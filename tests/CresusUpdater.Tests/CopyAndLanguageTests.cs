/*
 * Runs the real program in a Sandbox twice. With -force-copy it must copy itself and its German
 * resource satellite into the sandbox temp folder, then restart that copy with -copied-from. With
 * -language=de it must write the list page in German.
 */
using System.IO;
using Xunit;

namespace CresusUpdater.Tests
{
    /// <summary>
    /// German, and the restart from a temp copy.
    /// </summary>
    public class CopyAndLanguageTests
    {
        [Fact]
        public void ForceCopyRestartsFromTheTempCopy()
        {
            var box = new Sandbox ();
            box.SeeNews (today: true);

            var (code, output) = box.Run ("-force-copy");

            Assert.Equal (0, code);
            Assert.True (File.Exists (Path.Combine (box.Temp, "CresusUpdaterX.exe")));
            Assert.True (File.Exists (Path.Combine (box.Temp, "de", "CresusUpdaterX.resources.dll")));
            // The restarted command line appears in the output, which is passed as the assertion
            // message so that a failure shows what was printed.
            Assert.True (output.Contains (Path.Combine (box.Temp, "CresusUpdaterX.exe") + " -copied-from="), output);
        }

        [Fact]
        public void GermanGivesTheGermanListPage()
        {
            var box = new Sandbox ();
            box.Register (@"Cresus\Setup", "13.2.005", "InstallID", UpdateCheckTests.ValidID);
            box.SeeNews ();

            // The window is found by its German title, from the German satellite.
            box.RunWindow ("Updates", null, "-language=de", "-force-update");

            string page = File.ReadAllText (box.PagePath);
            Assert.Contains ("Ein Update ist verfügbar", page);
            Assert.Contains ("Crésus Finanzbuchhaltung", page);
            Assert.Contains ("Updaterecht gültig bis", page);
            Assert.Contains ("\"Software Updaten\"", page);
        }
    }
}
