/*
 * Static diagnostic values filled in by the licensing steps: Caas, CaasDownloader and
 * CaasInstanceCounter each set some of them. Dump writes them all in one report. Values not yet
 * set appear empty.
 */
using System;
using System.Text;
using System.IO;

namespace CresusUpdater
{
    public static class CaasInfo
    {
        public static string RootDirPath { get; set; }
        public static string LicenseFilePath { get; set; }
        public static string IUC { get; set; }
        public static string QueryUrl { get; set; }
        public static string QueryUrlResponse { get; set; }
        public static string LockFilesSearch { get; set; }
        public static string LockUsers { get; set; }

        /// <summary>
        /// Sends the report to the trace listeners and overwrites caasinfo.log in the user's temp
        /// folder on each call.
        /// </summary>
        public static void Dump()
        {
            var buffer = new StringBuilder ();

            // The "s" format gives a sortable, culture-independent timestamp.
            buffer.AppendFormat ("DateTime: {0:s}\r\n", DateTime.Now);
            buffer.AppendFormat ("RootDirPath: {0}\r\n", CaasInfo.RootDirPath);
            buffer.AppendFormat ("LicenseFilePath: {0}\r\n", CaasInfo.LicenseFilePath);
            buffer.AppendFormat ("IUC: {0}\r\n", CaasInfo.IUC);
            buffer.AppendFormat ("QueryUrl: {0}\r\n", CaasInfo.QueryUrl);
            // The server reply can span several lines, so it starts on its own line and ends with
            // a dashed rule.
            buffer.AppendFormat ("QueryUrlResponse:\r\n{0}\r\n----------------------------------------\r\n", CaasInfo.QueryUrlResponse);
            buffer.AppendFormat ("LockFilesSearch: {0}\r\n", CaasInfo.LockFilesSearch);
            buffer.AppendFormat ("LockUsers: {0}\r\n", CaasInfo.LockUsers);

            System.Diagnostics.Trace.Write (buffer.ToString ());
            File.WriteAllText (Path.Combine (System.IO.Path.GetTempPath (), "caasinfo.log"), buffer.ToString ());
        }
    }
}
