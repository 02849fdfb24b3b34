namespace CresusUpdater
{
    using System;
    using System.Threading;

    /// <summary>
    /// Asks the update server for the newest version of one product. The query runs in the
    /// background and the callback is raised from there once the answer has been read.
    /// </summary>
    public sealed class VersionChecker
    {
        private VersionChecker(string version)
        {
            this.CurrentVersion = version;
        }

        public string CurrentVersion
        {
            get;
            private set;
        }

        public string NewerVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// The server's message for the user, or null when it has none.
        /// </summary>
        public string UserMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns at once. An empty version (the product is not installed) is not queried and
        /// gets no callback; neither does a failed query.
        /// </summary>
        public static VersionChecker Create(string software, string version, string installID, string fingerprint, EventHandler callback)
        {
            VersionChecker checker = new VersionChecker (version);

            if (string.IsNullOrEmpty (version))
            {
                return checker;
            }

            string url = string.Format ("{0}/dynamics/version-query.php?software={1}&version={2}&id={3}&fp={4}",
                Program.ServerUrl, Uri.EscapeDataString (software), Uri.EscapeDataString (version),
                Uri.EscapeDataString (installID), Uri.EscapeDataString (fingerprint));

            ThreadPool.QueueUserWorkItem (x => checker.Query (url, callback));

            return checker;
        }

        /// <summary>
        /// The answer is made of "name=value" lines: "version" names the newest version, the
        /// optional "message" a text for the user. An answer without a version counts as failed.
        /// </summary>
        private void Query(string url, EventHandler callback)
        {
            string answer = WebReader.ReadTemplate (url, false);

            if (answer == null)
            {
                return;
            }

            foreach (string line in answer.Split ('\n'))
            {
                int pos = line.IndexOf ('=');

                if (pos < 0)
                {
                    continue;
                }

                string value = line.Substring (pos + 1).Trim ();

                switch (line.Substring (0, pos).Trim ())
                {
                    case "version":
                        this.NewerVersion = value;
                        break;

                    case "message":
                        this.UserMessage = value;
                        break;
                }
            }

            if (this.NewerVersion != null)
            {
                callback (this, EventArgs.Empty);
            }
        }
    }
}
