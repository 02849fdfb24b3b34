using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Globalization;

namespace CresusUpdater
{
    public class CaasRegistryModifier
    {
        public CaasRegistryModifier()
        {
        }

        /// <summary>
        /// Requires ID, NBL, CO and EXT in the server response, otherwise ProtocollError; writes to
        /// the registry only when a seat is free.
        /// </summary>
        public ReturnCode SetRegistryValues(Dictionary<string, string> dict, out string moreinfo)
        {
            moreinfo = null;

            //	Etant donné que la requête CAAS se fait par HTTPS, on est sûr que cela vient du serveur et
            //	donc que les valeurs peuvent être mises en clair (sans codage) dans les variables d'environnement.

            if (dict.TryGetValue ("ID", out string idnumber)
                && dict.TryGetValue ("NBL", out string maxusers)
                && dict.TryGetValue ("CO", out string issueUser)
                && dict.TryGetValue ("EXT", out string extensions))
            {
                int lic = 0;

                if (!int.TryParse (maxusers, NumberStyles.Integer, CultureInfo.InvariantCulture, out lic))
                {
                    //	Si la chaîne de caractères n'est pas un entier, exception:

                    return ReturnCode.NoMoreLicenses;
                }

                //	En s'appuyant sur le dossier des locks (Licensing), on cherche à déterminer le nombre d'utilisateurs
                //	actuellement connectés; si cela atteint la limite, on refuse :

                var counter = new CaasInstanceCounter (idnumber, Path.Combine (Program.WorkingDir, "Licensing"));

                // Refuses when current users already fill the limit: with NBL=3 and 3 distinct
                // lock users, the check fails. moreinfo then carries the limit.
                if (lic <= counter.CountInstances ())
                {
                    moreinfo = maxusers;
                    return ReturnCode.NoMoreLicenses;
                }

                var key = Program.LicensingRegKey;

                Registry.SetValue (key, "InstallID", idnumber);
                Registry.SetValue (key, "InstallUser2", issueUser);

                if (!string.IsNullOrEmpty (extensions))
                {
                    // EXT is a '|' list of "name-suffix" items; each needs a dash and the ID at
                    // least 12 characters, or indexing throws.
                    var exs = extensions.Split ('|');

                    foreach (var ex in exs)
                    {
                        var exInfo = ex.Split ('-');
                        // E.g. item "AB-x" with ID "12345-678901" stores value "AB00-678901-x"
                        // under value name "AB".
                        var exKey = exInfo[0] + "00-" + idnumber.Substring (6, 6) + "-" + exInfo[1];
                        Registry.SetValue (key, exInfo[0], exKey);
                    }
                }

                return ReturnCode.OK;
            }
            else
            {
                return ReturnCode.ProtocollError;
            }
        }
    }
}
