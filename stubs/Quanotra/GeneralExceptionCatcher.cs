// Stand-in for the maker's library Quanotra.Common, which no package registry serves: only the
// members that CresusUpdater calls. It reports an unhandled exception through Trace and, with
// AbortOnException, ends the process with a non-zero exit code.
namespace Quanotra.Common.Debug
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    public static class GeneralExceptionCatcher
    {
        public static bool AbortOnException
        {
            get;
            set;
        }

        /// <summary>
        /// Catches the exceptions of every thread, and those that Windows Forms would otherwise
        /// show in its own dialog.
        /// </summary>
        public static void Setup()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => GeneralExceptionCatcher.Report (e.ExceptionObject as Exception);
            Application.ThreadException += (sender, e) => GeneralExceptionCatcher.Report (e.Exception);
        }

        private static void Report(Exception exception)
        {
            Trace.WriteLine ("Unhandled exception: " + exception);

            if (GeneralExceptionCatcher.AbortOnException)
            {
                Environment.Exit (1);
            }
        }
    }
}
