/*
 * Checks that NetworkChecker raises NetworkAvailabilityChanged through the SynchronizationContext
 * that was current when it was created, and only when the value really changes.
 */
using System.Threading;
using Xunit;

namespace CresusUpdater.Tests
{
    public class NetworkCheckerTests
    {
        /// <summary>
        /// Runs each posted callback at once on the calling thread and counts it, so Posted equals
        /// the number of events routed through the context.
        /// </summary>
        sealed class RecordingContext : SynchronizationContext
        {
            public int Posted;

            public override void Post(SendOrPostCallback callback, object state)
            {
                this.Posted++;
                callback (state);
            }
        }

        [Fact]
        public void ChangesAreRaisedOnTheCreatorsContext()
        {
            var context = new RecordingContext ();
            SynchronizationContext.SetSynchronizationContext (context);

            try
            {
                var checker = new NetworkChecker ();
                int raised = 0;
                checker.NetworkAvailabilityChanged += (sender, e) => raised++;

                checker.IsNetworkAvailable = true;
                checker.IsNetworkAvailable = true;
                // From the starting state, the first true and the final false are changes, while
                // the repeated true is not, which gives two posts and two events.
                checker.IsNetworkAvailable = false;

                Assert.Equal (2, context.Posted);
                Assert.Equal (2, raised);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext (null);
            }
        }
    }
}
