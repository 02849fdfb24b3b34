/*
 * Creates three VersionChecker instances at once against StandIn. Only the product with a version
 * the server knows must call back with current and newer versions. A product with an empty version
 * is never queried, and an unknown product is queried but gets no callback and no NewerVersion.
 */
using System.Threading;
using Xunit;

namespace CresusUpdater.Tests
{
    public class VersionCheckerTests
    {
        [Fact]
        public void OnlyAnInstalledProductIsQueriedAndAnsweredQueriesCallBack()
        {
            Assert.StartsWith ("http://127.0.0.1:", StandIn.Url);
            var answered = new ManualResetEventSlim ();
            int others = 0;

            var installed = VersionChecker.Create ("Cresus_Doc", "4.1.000", "ID", "fp-installed", (s, e) => answered.Set ());
            var missing = VersionChecker.Create ("Cresus_Doc", "", "ID", "fp-not-installed", (s, e) => others++);
            var unknown = VersionChecker.Create ("Cresus_Graphe", "1.0.000", "ID", "fp-unknown", (s, e) => others++);

            Assert.True (answered.Wait (20000));
            Assert.Equal ("4.1.000", installed.CurrentVersion);
            Assert.Equal ("4.2.001", installed.NewerVersion);
            Assert.StartsWith ("Le serveur de mises à jour", installed.UserMessage);

            // Waiting for the unknown product's request to reach the log, plus a short pause,
            // gives any stray callback time to fire before the test asserts that none did.
            SpinWait.SpinUntil (() => StandIn.Logged ("fp-unknown"), 20000);
            Thread.Sleep (500);
            Assert.Equal ("", missing.CurrentVersion);
            Assert.False (StandIn.Logged ("fp-not-installed"), "a product that is not installed is not queried");
            Assert.Null (unknown.NewerVersion);
            Assert.Equal (0, others);
        }
    }
}
