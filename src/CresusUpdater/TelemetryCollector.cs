/*
 * Gathers usage history files and installed-product information and sends both through the
 * telemetry client. Collect reads each history file from the local application data folder,
 * compacts its text, cuts it to the FileDescription element and strips file names, keeping the
 * result with its path. UploadData then sends the concatenated payload and releases a static
 * semaphore that WaitForUpload blocks on, so each upload pairs with one wait. CollectSoftwares
 * builds and sends a separate product report synchronously.
 */
namespace CresusUpdater
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Quanotra.Partout.Telemetry.Client;

    public class TelemetryCollector
    {
        public TelemetryCollector()
        {
            this.infos = new List<HistoryInfo> ();
        }


        /// <summary>
        /// The semaphore starts at zero, so this returns only after UploadData has released it
        /// once.
        /// </summary>
        public static void WaitForUpload()
        {
            semaphore.WaitOne ();
        }


        public void Collect()
        {
            try
            {
                // A missing History folder throws and is only traced, which leaves nothing to
                // upload.
                string dir = Path.Combine (Folders.GetLocalAppData (), "History");
                string[] paths = Directory.GetFiles (dir, "*.history");

                foreach (var path in paths)
                {
                    this.TryCollectHistory (path);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine (e.Message);
            }
        }

        /// <summary>
        /// Sends nothing when no history was collected, but still releases the semaphore. After a
        /// successful send, the collected files are deleted. Otherwise only files older than 90
        /// days are removed, and newer ones stay for a later run.
        /// </summary>
        public void UploadData(string machineId)
        {
            string data = this.GetPayload ();
            // The client id is the part of the machine fingerprint before the first '/'.
            string cuid = machineId.Split ('/')[0];

            if (data.Length > 0)
            {
                if (TelemetryClient.SendTelemetry (cuid, "updater", data))
                {
                    this.DeleteHistory ();
                }
                else
                {
                    this.DeleteOldHistory ();
                }
            }

            semaphore.Release ();
        }

        /// <summary>
        /// Builds one InstalledProducts element with a Product child per update and sends it at
        /// once. Every attribute value goes through SanitizeField, which keeps no quote or angle
        /// bracket. The fingerprint must have at least three '/'-separated parts.
        /// </summary>
        public static void CollectSoftwares(IEnumerable<SoftwareUpdate> updates, string machineId)
        {
            var builder = new StringBuilder ();
            var fields = machineId.Split ('/');

            string cuid    = fields[0];
            string machine = TelemetryCollector.SanitizeField (fields[1]);
            string os      = TelemetryCollector.SanitizeField
            (
                string.Format ("{0}:{1}:{2}", fields[2], CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name)
            );

            builder.AppendFormat ("<InstalledProducts machine=\"{0}\" os=\"{1}\" scr=\"{2}\">", machine, os, TelemetryCollector.GetScreenInfo ());
            
            foreach (var update in updates)
            {
                string type = TelemetryCollector.SanitizeField (update.SoftwareRecord.UrlName.ToLower ());
                string ver  = TelemetryCollector.SanitizeField (update.VersionChecker.CurrentVersion);
                string lic  = TelemetryCollector.SanitizeField (update.GetInstallID ());

                builder.AppendFormat ("<Product type=\"{0}\" ver=\"{1}\" lic=\"{2}\"/>", type, ver, lic);
            }

            builder.Append ("</InstalledProducts>");

            string xml = builder.ToString ();

            TelemetryClient.SendTelemetry (cuid, "updater", xml);
        }

        #region HistoryInfo Class

        /// <summary>
        /// Pairs a history file's path, used for deletion, with its processed text, used for the
        /// payload.
        /// </summary>
        private class HistoryInfo
        {
            public HistoryInfo(string path, string data)
            {
                this.path = path;
                this.data = data;
            }

            public string Path
            {
                get
                {
                    return this.path;
                }
            }

            public string Data
            {
                get
                {
                    return this.data;
                }
            }

            readonly string path;
            readonly string data;
        }

        #endregion

        /// <summary>
        /// Concatenates the processed texts in collection order, with no separator.
        /// </summary>
        private string GetPayload()
        {
            var builder = new StringBuilder ();

            lock (this.infos)
            {
                foreach (var item in this.infos)
                {
                    builder.Append (item.Data);
                }
            }

            return builder.ToString ();
        }
        
        /// <summary>
        /// Deletes only the files that were collected, each in its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        private void DeleteHistory()
        {
            lock (this.infos)
            {
                foreach (var item in this.infos)
                {
                    try
                    {
                        File.Delete (item.Path);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine (e.Message);
                    }
                }
            }
        }

        private void DeleteOldHistory()
        {
            try
            {
                string dir = Path.Combine (Folders.GetLocalAppData (), "History");
                string[] paths = Directory.GetFiles (dir, "*.history");
                DateTime now = DateTime.UtcNow;

                foreach (var path in paths)
                {
                    // Age is measured from the file's creation time, both sides in UTC.
                    var timespan = now - File.GetCreationTimeUtc (path);

                    if (timespan.TotalDays > 90)
                    {
                        File.Delete (path);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine (e.Message);
            }
        }

        private void TryCollectHistory(string path)
        {
            var data = TelemetryCollector.ReadData (path);

            if (!string.IsNullOrEmpty (data))
            {
                // A path already collected is skipped, so calling Collect twice does not duplicate
                // the payload.
                if (this.infos.FindIndex (x => x.Path == path) < 0)
                {
                    lock (this.infos)
                    {
                        this.infos.Add (new HistoryInfo (path, data));
                    }
                }
            }
        }

        /// <summary>
        /// Compaction runs first, so the later searches see single spaces and no spaces around '='.
        /// Any read error returns null, and the file is then skipped.
        /// </summary>
        private static string ReadData(string path)
        {
            try
            {
                var data = TelemetryCollector.SanitizeData (File.ReadAllText (path, Encoding.UTF8));

                data = TelemetryCollector.RemoveXmlHeader (data);
                data = TelemetryCollector.RemoveFileName (data);

                return data;
            }
            catch (Exception e)
            {
                Trace.WriteLine (e.Message);
                return null;
            }
        }

        private static string RemoveXmlHeader(string xml)
        {
            int index = xml.IndexOf ("<FileDescription ver");

            // Text that does not end with the closing FileDescription tag gives null and is
            // skipped. Everything before the opening tag, such as an XML declaration, is dropped.
            if (index < 0 || !xml.EndsWith ("</FileDescription>"))
            {
                return null;
            }

            return xml.Substring (index);
        }

        /// <summary>
        /// Relies on SanitizeData having removed spaces around '=', which puts the opening quote
        /// right after &lt;File name=. The search for the closing quote starts one past it, so
        /// &lt;File name="a.txt" size="3"/&gt; becomes &lt;File size="3"/&gt;. The loop repeats
        /// until no such tag remains.
        /// </summary>
        private static string RemoveFileName(string xml)
        {
            if (xml == null)
            {
                return xml;
            }

            while (true)
            {
                const string begin = "<File name=";
                int start = xml.IndexOf (begin);

                if (start < 0)
                {
                    return xml;
                }

                string left   = xml.Substring (0, start);
                string right  = xml.Substring (xml.IndexOf ('\"', start+begin.Length+1) + 1);

                xml = left + "<File" + right;
            }
        }

        /// <summary>
        /// Collapses each whitespace run to one space, drops leading and trailing spaces, and
        /// removes spaces next to , / ; &lt; = &gt; outside double quotes. For example, &lt;a  x =
        /// "b  c" /&gt; becomes &lt;a x="b c"/&gt;; runs inside quotes are still collapsed to one
        /// space.
        /// </summary>
        private static string SanitizeData(string data)
        {
            //  Remove whitespaces as much as possible

            var builder = new StringBuilder ();
            bool whitespace = true;  // skip leading whitespaces
            bool quote = false;
            
            foreach (char c in data)
            {
                if (char.IsWhiteSpace (c))
                {
                    if (!whitespace)
                    {
                        builder.Append (' ');
                        whitespace = true;
                    }
                }
                else
                {
                    whitespace = false;
                    if (c == '"')
                    {
                        // Quote state toggles on each double quote; there is no escape handling.
                        quote = !quote;
                    }

                    if (!quote)
                    {
                        switch (c)
                        {
                            case ',':
                            case '/':
                            case ';':
                            case '<':
                            case '=':
                            case '>':
                                // Marking whitespace here both removes a space just before the
                                // symbol and suppresses one right after it.
                                whitespace = true;
                                break;
                        }
                    }

                    if (whitespace && builder.Length > 0 && builder[builder.Length-1] == ' ')
                    {
                        builder.Length--;
                    }

                    builder.Append (c);
                }
            }

            //  Remove trailing whitespaces
            if (builder.Length > 0 && builder[builder.Length-1] == ' ')
            {
                builder.Length--;
            }

            return builder.ToString ();
        }

        /// <summary>
        /// Keeps only letters, digits and - . * : /, and null gives an empty string. For example,
        /// "PC 01 (x)" becomes "PC01x".
        /// </summary>
        private static string SanitizeField(string field)
        {
            if (field == null)
            {
                return "";
            }

            var builder = new StringBuilder ();

            foreach (char c in field)
            {
                if (char.IsLetterOrDigit (c) || c == '-' || c == '.' || c == '*' || c == ':' || c == '/')
                {
                    builder.Append (c);
                }
            }

            return builder.ToString ();
        }

        /// <summary>
        /// Lists each screen as width x height, separated by ';', such as 1920x1080;1280x1024.
        /// </summary>
        private static string GetScreenInfo()
        {
            var builder = new StringBuilder ();

            foreach (Screen screen in Screen.AllScreens)
            {
                if (builder.Length > 0)
                {
                    builder.Append (";");
                }

                builder.AppendFormat ("{0}x{1}", screen.Bounds.Width, screen.Bounds.Height);
            }

            return builder.ToString ();
        }

        /// <summary>
        /// Initial count 0 and maximum 1, so a second Release without an intervening wait throws
        /// SemaphoreFullException.
        /// </summary>
        static readonly Semaphore semaphore = new Semaphore (0, 1);

        /// <summary>
        /// Guarded by locking the list itself while adding, reading and deleting.
        /// </summary>
        private readonly List<HistoryInfo> infos;
    }
}
