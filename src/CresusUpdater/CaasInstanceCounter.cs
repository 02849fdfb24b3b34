/*
 * Counts the distinct users holding lock files for an installation in the licensing folder, and
 * records the search pattern and the user list in CaasInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace CresusUpdater
{
    public class CaasInstanceCounter
    {
        public CaasInstanceCounter(string idnumber, string licencingpath)
        {
            this.IdNumber = idnumber;
            this.LicencingPath = licencingpath;
        }

        public int CountInstances()
        {
            // Only the first five characters of the id are used, so the id must be at least five
            // long. For example, an id starting "12345" gives "12345-*-?????.lock", where each '?'
            // matches one character.
            string pattern = IdNumber.Substring(0, 5) + "-*-?????.lock";
            var lockFiles = Directory.GetFiles (LicencingPath, pattern);
            CaasInfo.LockFilesSearch = LicencingPath + "|" + pattern;
            var users = new Dictionary<string, int> ();

            foreach (var lockFile in lockFiles)
            {
                var name = Path.GetFileName (lockFile);
                // Skips the five-character prefix and its dash, then stops at the next dash:
                // "12345-user1-00001.lock" yields "user1".
                var user = name.Substring (5 + 1);
                          user = user.Substring (0, user.IndexOf ('-'));

                // The dictionary acts as a set, so several lock files from one user count once.
                users[user] = 0;
            }

            {
                var buffer = new StringBuilder ();

                foreach (var user in users.Keys)
                {
                    if (buffer.Length > 0)
                        buffer.Append (";");

                    buffer.Append (user);
                }

                CaasInfo.LockUsers = buffer.ToString ();
                // The result is the number of distinct users, not of lock files.
                return users.Count;
            }
        }

        private readonly string IdNumber;
        private readonly string LicencingPath;
    }
}
