// Stand-in for the maker's library Quanotra.Partout.Telemetry.Client, which no package registry
// serves: only the member that CresusUpdater calls. It posts the payload to the telemetry endpoint
// of the server that the program's server setting names.
namespace Quanotra.Partout.Telemetry.Client
{
    using System;
    using System.Net;
    using System.Text;

    public static class TelemetryClient
    {
        /// <summary>
        /// Returns whether the server accepted the payload; false when it can't be reached or
        /// answers with an error.
        /// </summary>
        public static bool SendTelemetry(string userId, string source, string payload)
        {
            string url = string.Format ("{0}/telemetry?user={1}&source={2}",
                global::CresusUpdater.Program.ServerUrl, Uri.EscapeDataString (userId), Uri.EscapeDataString (source));

            try
            {
                using (WebClient client = new WebClient ())
                {
                    client.Encoding = Encoding.UTF8;
                    client.UploadString (url, payload);
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
