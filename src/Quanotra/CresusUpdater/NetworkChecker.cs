/*
 * Tracks whether the network is available and reports each change as an event. The constructor
 * captures the creating thread's synchronization context and subscribes to the static
 * NetworkChange notification. Each notification writes IsNetworkAvailable, which compares and
 * stores the value under a lock and, only on a real change, posts NetworkAvailabilityChanged to
 * the captured context.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace Quanotra.CresusUpdater
{
    /// <summary>
    /// The class <c>NetworkChecker</c> provides information about the availability of the
    /// network and will raise an event when the network availability changes. Events will
    /// marshal to the thread from which the <c>NetworkChecker</c> is created, where it is
    /// assumed that there exists such a thread (i.e. a UI thread or similar).
    /// </summary>
    public class NetworkChecker
    {
        public NetworkChecker()
        {
            // Without a current context, a default SynchronizationContext is used, whose Post runs
            // handlers on the thread pool instead of the creating thread.
            this.context = SynchronizationContext.Current ?? new SynchronizationContext ();

            NetworkChange.NetworkAvailabilityChanged += this.HandleNetworkAvailabilityChanged;
        }

        /// <summary>
        /// The event <c>NetworkAvailabilityChanged</c> is raised when the network availability
        /// changes. The <c>EventArgs</c> will be empty.
        /// </summary>
        public event EventHandler NetworkAvailabilityChanged;
        
        /// <summary>
        /// Returns the current network availability. The value can be <c>null</c> if it has not
        /// been checked yet.
        /// </summary>
        public bool? IsNetworkAvailable
        {
            get
            {
                lock (this.exclusion)
                {
                    return this.isNetworkAvailable;
                }
            }
            set
            {
                // Comparing and storing happen under the lock, but the event is raised after the
                // lock is released, so handlers never run while it is held.
                bool raiseNotification = false;

                lock (this.exclusion)
                {
                    // Nullable comparison treats null as different from true or false, so the
                    // first real value after construction always raises the event.
                    if (this.isNetworkAvailable != value)
                    {
                        this.isNetworkAvailable = value;
                        raiseNotification = true;
                    }
                }

                if (raiseNotification)
                {
                    this.OnNetworkAvailabilityChanged ();
                }
            }
        }

        private void HandleNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            this.IsNetworkAvailable = e.IsAvailable;
        }
        
        private void OnNetworkAvailabilityChanged()
        {
            var handler = this.NetworkAvailabilityChanged;

            if ((handler != null) && (this.context != null))
            {
                // Post is asynchronous: the handler runs later on the captured context and may see
                // a value that has changed again since.
                this.context.Post (x => handler (this, new EventArgs ()), null);
            }
        }

        private readonly SynchronizationContext context;

        private readonly object exclusion = new object ();

        private bool? isNetworkAvailable;
    }
}
