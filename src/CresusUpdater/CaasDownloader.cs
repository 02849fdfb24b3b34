/*
 * Queries the license server for this installation and turns its reply into a return code plus
 * key/value pairs. GetInfo reads the code through Caas.ReadIUC, builds a query URL from that code,
 * the lowercased user and machine names and Program settings, and fetches it with WebReader. The
 * URL and raw reply are copied into CaasInfo for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

namespace CresusUpdater
{
    public static class CaasDownloader
    {
        public static ReturnCode GetInfo(out Dictionary<string, string> responseDictionary, out string errorMessage, out string detailedErrorText)
        {
            detailedErrorText = null;
            responseDictionary = null;
            string licenseFilePath;

            var iuc = Caas.ReadIUC (out licenseFilePath);

            // The "<null>" placeholder keeps the diagnostic dump readable when no code was found.
            CaasInfo.IUC = iuc ?? "<null>";

            if (iuc == null)
            {
                // For NoLicenseFile, errorMessage carries the license path that was looked for,
                // not a message.
                errorMessage = licenseFilePath;
                return ReturnCode.NoLicenseFile;
            }
            else
            {
                errorMessage = null;
            }

            responseDictionary = null;

            var userName    = Environment.UserName.ToLowerInvariant ();
            var computerName = Environment.MachineName.ToLowerInvariant ();

            var url = string.Format ("{0}/dynamics/caas-query.php?IUC={1}&UN={2}&CA={3}&MN={4}",
                    Program.ServerUrl, iuc, userName, Program.CaasIDNumber, computerName);

            CaasInfo.QueryUrl = url;

            HttpStatusCode code;
            var response = WebReader.ReadWebContent (url, out code, out detailedErrorText);
            CaasInfo.QueryUrlResponse = response;

            if (code == HttpStatusCode.OK)
            {
                // Error prefixes are checked before parsing, so a reply starting with one of them
                // never reaches ParseResponse.
                if (response.StartsWith ("904"))
                    return ReturnCode.NoLicense;

                if (response.StartsWith ("903"))
                    return ReturnCode.QueryError;

                if (response.StartsWith ("902"))
                    return ReturnCode.DatabaseSelectionError;

                if (response.StartsWith ("901"))
                    return ReturnCode.DataBaseConnexionError;

                responseDictionary = ParseResponse (response);
                return ReturnCode.OK;
            }
            else
            {
                // A non-OK status is passed on as its number in text, e.g. 404 becomes "404".
                errorMessage = string.Format ("{0}", (int) code);
            }

            return ReturnCode.WebServiceError;
        }

        /// <summary>
        /// Splits at the first '=', so "A = b=c" gives key "A" and value "b=c". Trim removes a
        /// trailing '\r', lines without '=' are skipped, and a repeated key makes Dictionary.Add
        /// throw.
        /// </summary>
        private static Dictionary<string, string> ParseResponse(string response)
        {
            var dict  = new Dictionary<string, string>();
            var lines = response.Split('\n');

            foreach (var line in lines)
            {
                int pos = line.IndexOf ('=');

                if (pos == -1)
                    continue;

                var key   = line.Substring (0, pos).Trim ();
                var value = line.Substring (pos + 1).Trim ();

                dict.Add (key, value);
            }

            return dict;
        }
    }
}
