/*
 * Gives per-user and machine-wide application data folders for the program, and creates a folder
 * on demand.
 */
using System;
using System.IO;

namespace CresusUpdater
{
    public static class Folders
    {
        /// <summary>
        /// Only builds the path, without creating it.
        /// </summary>
        public static string GetLocalAppData()
        {
            var dir = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine (dir, "Quanotra");
        }

        public static string GetCommonAppData()
        {
            var dir = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine (dir, "Quanotra");
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void Ensure(string dir)
        {
            if (Directory.Exists (dir))
                return;

            Directory.CreateDirectory (dir);
        }
    }
}
