/*
 * Reads the installation code from the license file under the working directory's Licensing
 * folder, recording the root directory and license path in CaasInfo along the way. It returns null
 * when the file is missing, no line qualifies, or any exception occurs.
 */
using System;
using System.IO;

namespace CresusUpdater
{
    public static class Caas
    {
        public static string ReadIUC(out string licenseFilePath)
        {
            string rootDir = (Program.WorkingDir ?? "");

            // A bare drive such as "C:" gets a backslash, so the path becomes "C:\Licensing"
            // instead of the drive-relative "C:Licensing".
            if (rootDir.EndsWith(":"))
                rootDir += "\\";

            licenseFilePath = "";

            try
            {
                licenseFilePath = Path.Combine(rootDir, "Licensing");
                licenseFilePath = Path.Combine(licenseFilePath, "cresus.lic");

                CaasInfo.RootDirPath = rootDir;
                CaasInfo.LicenseFilePath = licenseFilePath;

                if (File.Exists (licenseFilePath))
                {
                    var lines = File.ReadAllLines (licenseFilePath);

                    foreach (var line in lines)
                    {
                        if (line.StartsWith ("IUC:"))
                        {
                            // The first line starting with "IUC:" wins, and its remainder is
                            // trimmed.
                            return line.Substring (4).Trim ();
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
