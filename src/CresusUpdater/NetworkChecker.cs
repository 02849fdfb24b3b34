/*
 * Tracks whether the network is available and raises a change event on the synchronization context
 * captured at construction. The system's availability notification feeds the IsNetworkAvailable
 * setter. The setter updates the shared nullable flag under a lock and posts
 * NetworkAvailabilityChanged only when the value actually changes. The flag stays null until the
 * first notification or explicit assignment.
 */
namespace CresusUpdater
{
    using System;
    using System.Net.NetworkInformation;
    using System.Threading;

    public class NetworkChecker
    {
        public NetworkChecker()
        {
            // The context is captured once, so construct this object on the thread that should
            // receive events. A thread without a context gets a plain SynchronizationContext,
            // whose Post runs handlers on the thread pool.
            this.context = SynchronizationContext.Current ?? new SynchronizationContext ();
            NetworkChange.NetworkAvailabilityChanged += this.HandleNetworkAvailabilityChanged;
        }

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
                bool notify = false;

                lock (this.exclusion)
                {
                    if ((this.isNetworkAvailable != value))
                    {
                        this.isNetworkAvailable = value;
                        notify = true;
                    }
                }

                // Notification happens after the lock is released, so the posted handler can read
                // IsNetworkAvailable without contending with the setter.
                if (notify)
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
            // The delegate is copied to a local so that the null check and the call use the same
            // subscriber list, even if a handler is removed concurrently.
            var handler = this.NetworkAvailabilityChanged;

            if (handler != null)
            {
                if (this.context != null)
                {
                    this.context.Post
                    (
                        x => handler (this, new EventArgs ()),
                        null
                    );
                }
            }
        }

        public event EventHandler NetworkAvailabilityChanged;

        private readonly SynchronizationContext context;
        private bool? isNetworkAvailable = null;
        
        private readonly object exclusion = new object ();
    }
}
