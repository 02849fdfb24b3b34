/*
 * Runs the updater: Main wraps SafeMain, which parses the command line, may relaunch itself from a
 * copy in the temp folder, settles the language and looks up the parent process. With
 * -caasidentification it fetches settings through CaasDownloader, writes them to the registry and
 * returns a ReturnCode as exit code. Otherwise ProcessUpdate builds one SoftwareUpdate per known
 * product, whose callback HandleNewSoftwareAvailable fills records and user messages, and runs
 * NotificationForm on the first run of the day or when forced. The static properties carry parsed
 * options and shared objects, above all LanguageSuffix and UpdateEngine, to the form and other
 * classes, so they must be set before those read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quanotra.Common.Debug;
using Microsoft.Win32;

namespace Quanotra.CresusUpdater
{
    static class Program
    {
        /// <summary>
        /// Any exception escaping SafeMain is traced and becomes exit code 1; paths that call
        /// Environment.Exit end the process without returning here.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                return Program.SafeMain(args);
            }
            catch (Exception e)
            {
                Trace.WriteLine ("Updater: " + e.GetType().FullName + ", main crashed");
                Trace.WriteLine ("Updater: " + e.Message);
                Trace.WriteLine (e.StackTrace);
            }

            return 1;
        }
      
        private static int SafeMain(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Relative writes, such as the form's page.html, land in the temp folder from here on.
            Directory.SetCurrentDirectory (Path.GetTempPath ());

            // An empty suffix means French; ConfigureGermanLanguage may change it to "-d" later.
            Program.LanguageSuffix = "";
            knownLanguages.Add ("fr");
            knownLanguages.Add ("de");

            GeneralExceptionCatcher.Setup ();
            GeneralExceptionCatcher.AbortOnException = true;

            // Element 0 is the program path, used both in the trace and as the source of the temp
            // copy.
            string bootPath = System.Environment.GetCommandLineArgs()[0];
            string bootName = Path.GetFileNameWithoutExtension (bootPath);

            ProcessCommandLineArguments (args);

            // Relaunch happens only outside CaasMode, when -force-copy was given and this process
            // is not already the copy. The copy receives -copied-from, which sets CopiedFrom and
            // prevents a second relaunch.
            if (!Program.CaasMode && Program.ForceCopy == true && Program.CopiedFrom == null)
            {
                RestartFromTempCopy (args, bootPath, bootName);
                return 0;
            }

            Trace.WriteLine ("Updater: Starting from " + bootPath);
            Trace.WriteLine ("Updater: Command line: " + Environment.CommandLine);

            // This must follow ProcessCommandLineArguments, because -language=de sets the thread
            // culture this check reads.
            ConfigureGermanLanguage ();
            ConfigureParentProcess ();

            if (Program.CaasMode)
            {
                ReturnCode returnValue = ProcessCaasMode ();
                CaasInfo.Dump ();
                // The ReturnCode value itself becomes the process exit code.
                return (int) returnValue;
            }
            else
            {
                ProcessUpdate ();
                return 0;
            }
        }

        /// <summary>
        /// ParentProcess and ParentProcessPath stay null when no matching process is found or a
        /// lookup throws; failures are only traced.
        /// </summary>
        private static void ConfigureParentProcess()
        {
            try
            {
                Program.ParentProcess = Quanotra.CresusUpdater.ProcessTree.FindCresusProcess ();
                Program.ParentProcessPath = Quanotra.CresusUpdater.ProcessTree.FindCresusProcessPath ();

                if (Program.ParentProcess != null)
                {
                    //	Found the probable owner process from our process tree.
                    Process   p    = Program.ParentProcess;
                    string    path = Program.ParentProcessPath;

                    Trace.WriteLine (string.Format ("Updater: {0} pid={1}", p.ProcessName, p.Id));
                    Trace.WriteLine (string.Format ("Updater: path {0}", path));
                }
            }
            catch (Exception e)
            {
                //	Ignore the exception entirely.
                Trace.WriteLine ("Updater: " + e.GetType().FullName);
                Trace.WriteLine ("Updater: " + e.Message);
                Trace.WriteLine (e.StackTrace);
            }
        }

        /// <summary>
        /// Every non-German culture keeps the empty suffix set in SafeMain, so French is the
        /// fallback.
        /// </summary>
        private static void ConfigureGermanLanguage()
        {
            //	Tell everyone that this is German if necessary.
            if (Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "de")
            {
                LanguageSuffix = "-d";
            }
        }

        private static void ReplacePlaceholders(ref string message)
        {
            // string.Replace with a null replacement removes the placeholder, so an unset
            // SoftwareName blanks it out.
            message = message.Replace ("%softname%", Program.SoftwareName);
        }

        /// <summary>
        /// Picks the ErrorMessages entry for the code, inserting moreinfo only where the format
        /// takes it; NoUserID and NoLicense share one text. Codes without a case are formatted into
        /// UnknownError by number, e.g. code 42 shows 42.
        /// </summary>
        private static void ShowErrorMessage(ReturnCode errorcode, string moreinfo, string detailederrormessage)
        {
            string message;
            
            switch (errorcode)
            {
                case ReturnCode.WebServiceError:            message = string.Format(ErrorMessages.WebServiceError, moreinfo); break;
                case ReturnCode.DatabaseSelectionError:     message = ErrorMessages.DatabaseSelectionError;                   break;
                case ReturnCode.DataBaseConnexionError:     message = ErrorMessages.DataBaseConnexionError;                   break;
                case ReturnCode.QueryError:                 message = ErrorMessages.QueryError;                               break;
                case ReturnCode.NoLicenseFile:              message = string.Format(ErrorMessages.NoLicenseFile, moreinfo);   break;
                case ReturnCode.NoUserID:                   message = ErrorMessages.NoLicence;                                break;
                case ReturnCode.NoLicense:                  message = ErrorMessages.NoLicence;                                break;
                case ReturnCode.NoMoreLicenses:             message = string.Format (ErrorMessages.NoMoreLicences, moreinfo); break;
                case ReturnCode.ProtocollError:             message = ErrorMessages.CantConnectToServer;                      break;
                default:                                    message = string.Format(ErrorMessages.UnknownError, (int) errorcode); break;
            }

            // The introduction is prepended before placeholder replacement, so a %softname% inside
            // it is replaced too.
            message = ErrorMessages.ErrorIntroductionText + message;


            Program.ReplacePlaceholders (ref message);

            // Technical detail is appended after a blank line and a heading only when the caller
            // supplies it.
            if (detailederrormessage != null)
            {
                message = message + "\r\n\r\n" + ErrorMessages.ExtendedErrorInformation + "\r\n" + detailederrormessage;
            }
                                                                                                                                                         

            System.Windows.Forms.MessageBox.Show(message, Program.SoftwareName + " (Crésus as a Service)",
                                                     MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                                                     MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// The licensing subkey is deleted only when RegUserPath contains the literal tested here;
        /// passing false means a missing subkey raises no error. Any non-success code is shown to
        /// the user before being returned.
        /// </summary>
        private static ReturnCode ProcessCaasMode()
        {
            if ((Program.RegUserPath != null) && (Program.RegUserPath.Contains ("Quanotra")))
            {
                using (RegistryKey software = Program.OpenSoftwareRegistryKey ())
                {
                    if (software != null)
                    {
                        software.DeleteSubKey (Program.LicensingKeyName, false);
                    }
                }
            }

            string errorname = null;
            string innerErrorMessage = null;
            Dictionary<string, string> acceptedValues = null;

            ReturnCode returnvalue = CaasDownloader.GetInfo(out acceptedValues, out errorname, out innerErrorMessage);
            // A non-null dictionary triggers the registry write even if GetInfo reported an error,
            // and the write's result then replaces the return code.
            if (acceptedValues != null)
            {
                CaasRegistryModifier caasRegistryModifier = new CaasRegistryModifier();
                returnvalue = caasRegistryModifier.SetRegistryValues(acceptedValues, out errorname);
            }
            if (returnvalue != ReturnCode.Success)
            {
                Program.ShowErrorMessage(returnvalue, errorname, innerErrorMessage);
            }

            return returnvalue;
        }

        /// <summary>
        /// Copies the executable to a fixed name in the temp folder and the German satellite
        /// resources into its de subfolder, renamed after the copy, then starts the copy with
        /// -copied-from plus the original arguments. Any copy failure exits with 1; otherwise the
        /// process exits with 0 after a one second pause for the copy to start.
        /// </summary>
        private static void RestartFromTempCopy(string[] args, string programPath, string programName)
        {
            //	Restart the process from a temporary copy located in the Windows temp
            //	folder.

            string tempFolder = Path.GetTempPath ();
            string tempPath = Path.Combine (tempFolder, "CresusUpdaterX.exe");

            try
            {
                byte[] data = File.ReadAllBytes (programPath);
                File.WriteAllBytes (tempPath, data);

                string folder = Path.GetDirectoryName (programPath);
                string tempCulture = Path.Combine (tempFolder, "de");

                if (!Directory.Exists (tempCulture))
                {
                    Directory.CreateDirectory (tempCulture);
                }

                data = File.ReadAllBytes (Path.Combine (Path.Combine (folder, "de"), programName + ".resources.dll"));
                File.WriteAllBytes (Path.Combine (tempCulture, "CresusUpdaterX.resources.dll"), data);
            }
            catch
            {
                Environment.Exit (1);
            }

            StringBuilder buffer = new StringBuilder ();

            // Each argument is wrapped in quotes so paths with spaces stay one argument; remaining
            // quotes are trimmed again by ProcessCommandLineArguments.
            buffer.Append ("\"-copied-from=");
            buffer.Append (programPath);
            buffer.Append ("\"");

            foreach (string arg in args)
            {
                buffer.Append (" \"");
                buffer.Append (arg);
                buffer.Append ("\"");
            }

            Process.Start (tempPath, buffer.ToString ());

            //	Give the new copy a little time to launch:

            System.Threading.Thread.Sleep (1000);

            //	Kill the current process, we don't need it anymore.

            Environment.Exit (0);
        }

        /// <summary>
        /// Only name=value arguments splitting into exactly two parts are read, so a value
        /// containing '=' is ignored and unknown names are skipped. -force-copy therefore works
        /// only with "=" and any value, even empty, while -force-update works only bare.
        /// </summary>
        private static void ProcessCommandLineArguments(string[] args)
        {
            foreach (var arg in args)
            {
                var kv = arg.Split('=');

                if (kv.Length == 2)
                {
                    switch (kv[0])
                    {
                        case "-copied-from":
                            Program.CopiedFrom = kv[1].Trim ('"');
                            break;

                        case "-force-copy":
                            Program.ForceCopy = true;
                            break;

                        // Giving an identification switches the whole run to CaasMode.
                        case "-caasidentification":
                            Program.CaasIDNumber = kv[1].Trim ('"');
                            Program.CaasMode = true;
                            break;

                        case "-reguserpath":
                            Program.RegUserPath = kv[1].Trim ('"');
                            break;

                        case "-workingdir":
                            Program.WorkingDir = kv[1].Trim ('"');
                            break;

                        case "-softwarename":
                            Program.SoftwareName = kv[1].Trim ('"');
                            break;

                        case "-language":
                            var language = kv[1].Trim('"');

                            // Only fr and de are accepted, mapped to fr-CH or de-CH for both
                            // formatting and UI resources; other values leave the culture
                            // unchanged.
                            if (Program.knownLanguages.Contains(language))
                            {
                                Thread.CurrentThread.CurrentCulture   = CultureInfo.GetCultureInfo(language + "-CH");
                                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                            }

                            break;
                    }
                }
                if ((kv.Length == 1) && (arg == "-force-update"))
                {
                    Program.ForceUpdate = true;
                }
            }
        }

        /// <summary>
        /// UpdateEngine must exist before GetSoftwareUpdates reads records. The single-instance
        /// check comes only after the telemetry upload, and ProcessNotificationMessage runs before
        /// the form reads its result. Application.Run() returns only once the form calls
        /// Application.Exit, after which settings, including warn mode and notification id, are
        /// saved.
        /// </summary>
        private static void ProcessUpdate()
        {
            Program.UpdateEngine = new UpdateEngine ();

            string machineFingerprint = SoftwareUpdate.GetMachineFingerprint();
            List<SoftwareUpdate> softwares = Program.GetSoftwareUpdates();

            LicenseValidator.CheckIncompatibleLicenses (softwares);
            LicenseValidator.CheckInvalidLicense (softwares);

            TelemetryCollector.CollectSoftwares (softwares, machineFingerprint);
            TelemetryCollector.WaitForUpload ();

            Program.AvoidMultipleInstances ();
            Program.ProcessNotificationMessage ();

            if ((Program.UpdateEngine.FirstTimeToday) || (Program.ForceUpdate))
            {
                // The form is neither stored nor passed to Run; its own timer decides whether it
                // is shown or the loop ends.
                new NotificationForm();
                System.Windows.Forms.Application.Run();
            }

            Program.UpdateEngine.SaveSettings ();
        }

        private static List<SoftwareUpdate> GetSoftwareUpdates()
        {
            List<SoftwareUpdate> updates = new List<SoftwareUpdate> ();

            //	Create software update objects, one for each known product, based on
            //	the SoftwareRecord provided by the UpdateEngine.

            foreach (string product in Program.GetProducts ())
            {
                // Each entry is code|display name, and both parts are passed to GetRecord.
                string[] names = product.Split ('|');

                //	names[0] = "AV"              or "Sal"               or ...
                //	names[1] = "Crésus Factures" or "Crésus Salaires"   or ...

                SoftwareUpdate update = new SoftwareUpdate (Program.UpdateEngine.GetRecord (names[0], names[1]),
                                                            Program.HandleNewSoftwareAvailable);

                updates.Add(update);
            }
            return updates;
        }

        /// <summary>
        /// Both lists use the same codes in the same order; only the display names follow
        /// LanguageSuffix.
        /// </summary>
        private static string[] GetProducts()
        {
            return Program.LanguageSuffix == "-d"
                ? new string[] {
                                    "AV|Crésus Einkauf Verkauf",
                                    "Compta|Crésus Finanzbuchhaltung",
                                    "ETran|Crésus E-transfert",
                                    "Fact|Crésus Faktura",
                                    "PE|Crésus Small Business",
                                    "NMC|Crésus HRM Finanzbuchhaltung",
                                    "Sal|Crésus Lohnbuchhaltung"
                                }
                : new string[] {
                                    "AV|Crésus Achats Ventes",
                                    "Compta|Crésus Comptabilité",
                                    "ETran|Crésus E-transfert",
                                    "Fact|Crésus Facturation",
                                    "PE|Crésus Gestion PE",
                                    "NMC|Crésus Comptabilité MCH",
                                    "Sal|Crésus Salaires"
                                };
        }

        private static void AvoidMultipleInstances()
        {
            string updaterSpecificIdentification = "QuanotraCresusUpdater";
            // The handle is not closed, so the named semaphore exists as long as this process
            // runs, and a second instance finds it and exits with 0. GetLastWin32Error is
            // meaningful because the import declares SetLastError = true.
            Win32Semaphore.CreateSemaphore(System.IntPtr.Zero, 0, 1, updaterSpecificIdentification);
            if (Marshal.GetLastWin32Error() == Win32Semaphore.ERROR_ALREADY_EXISTS)
            {
                Trace.WriteLine("Already running");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Demo versions, products not allowed automatic updates and updates lacking a record or
        /// checker are ignored. Otherwise installed and available versions are always written to
        /// the record. A notice is flagged only when the numeric newer version is higher and the
        /// available version string changed, the last notice is over five days old in WarnAgain
        /// mode, or ForceUpdate is set.
        /// </summary>
        private static void HandleNewSoftwareAvailable(SoftwareUpdate update)
        {
            if (update == null)
            {
                Trace.WriteLine ("Argument 'update' is <null>");
                return;
            }

            if ((update.CheckIfDemoVersion ()) ||
                (!update.CheckIfAutomaticUpdateWithIdAllowed ()))
            {
                return;
            }

            var record = update.SoftwareRecord;
            var checker = update.VersionChecker;
            var now = DateTime.Now;

            if ((record == null) ||
                (checker == null))
            {
                return;
            }

            //	First, check if another message should be displayed to the user still
            //	today. If so, we remember it for later on display.

            var userMessage = checker.UserMessage;

            if (userMessage != null)
            {
                // AddUserMessage drops duplicates, so the same message from several products
                // appears once.
                Program.AddUserMessage (userMessage);
            }

            //	Check if there something to update; if so, remember it in the list
            //	of things to update.

            string newVersion = UpdateEngine.FormatVersion(checker.NewerVersion);
            string currentVersion = UpdateEngine.FormatVersion(checker.CurrentVersion);

            long numNewerVersion   = Quanotra.CresusUpdater.UpdateEngine.GetNumericVersion (checker.NewerVersion);
            long numCurrentVersion = Quanotra.CresusUpdater.UpdateEngine.GetNumericVersion (checker.CurrentVersion);

            bool hasNewerVersion = numNewerVersion > numCurrentVersion;
            // This compares against the record's previous value, which is why the record is
            // overwritten only afterwards.
            bool differentVersion = record.AvailableVersion != newVersion;
            // Example: a notice six days ago gives 6 > 5 and repeats the notice for an unchanged
            // version in WarnAgain mode; WarnOnlyOnNewUpdates clears this flag.
            bool expiredNotification = (now - record.LastNotificationDate).TotalDays > 5;

            if (Program.UpdateEngine.WarnMode == WarnMode.WarnOnlyOnNewUpdates)
            {
                expiredNotification = false;
            }

            record.InstalledVersion = currentVersion;
            record.AvailableVersion = newVersion;

            if (hasNewerVersion)
            {
                if ((differentVersion) || 
                    (expiredNotification) || 
                    (Program.ForceUpdate))
                {
                    // The install id is fetched only for notified products; it fills @product:id@
                    // in the form.
                    record.ProductInstallID = update.GetInstallID ();
                    record.NotifyNewVersion = true;
                    record.LastNotificationDate = now;
                }
            }
        }

        /// <summary>
        /// IsOS is bound by ordinal, and any failure of the call, including a missing entry point,
        /// counts as not a server.
        /// </summary>
        public static bool IsServerOS()
        {
            try
            {
                return Program.IsOS (OS_ANYSERVER);
            }
            catch
            {
                return false;
            }
        }

        private static void ProcessNotificationMessage()
        {
            //	Read the notification message page, which contains an HTML code fragment
            //	with an id:<digits> marker. If wer read this id marker and process it, then
            //	we don't display anything if the id is the same as the one which we stored
            //	inside the registry store. When we display the notification message, then
            //	we save the id marker on the machine; it will thus not be displayed again.

            string message = WebReader.ReadTemplate(string.Format("https://www.quanotra.ch/load/updater-notification{0}.htm", Program.LanguageSuffix), exitOnError: false);

            if (message == null)
            {
                return;
            }

            // Example: a page containing "[id:42]" gives length = index of ']' - pos1 - 4 = 2 and
            // id "42". A page without the marker is never displayed.
            int pos1 = message.IndexOf ("[id:");

            if (pos1 >= 0)
            {
                int length = message.IndexOf ("]", pos1) - pos1 - 4;

                string id = message.Substring(pos1 + 4, length);
                // A missing setting counts as empty, so any id differs on the first run.
                string readStoredId = Program.UpdateEngine.ReadSetting("notification-id") ?? "";

                if (id != readStoredId)
                {
                    // The id is stored as soon as it is read, whether or not this run later shows
                    // the form.
                    Program.UpdateEngine.WriteSetting("notification-id", id);
                    Program.notificationMessage = message;
                }
            }
        }

        public static string GetNotificationMessage()
        {
            return Program.notificationMessage;
        }

        public static string GetUserMessages()
        {
            if (Program.userMessages.Count > 0)
            {
                // Null rather than an empty string signals that there are no messages, which is
                // what NotificationForm tests.
                return string.Join ("\r\n", Program.userMessages.ToArray ());
                
            }
            else
            {
                return null;
            }
        }

        public static void AddUserMessage(string message)
        {
            // Matching is exact and case-sensitive, using string equality.
            if (Program.userMessages.Contains (message))
            {
                return;
            }

            Program.userMessages.Add (message);
        }

        /// <summary>
        /// Set by the bare -force-update argument; it bypasses the once-per-day check and the
        /// notification rules in HandleNewSoftwareAvailable.
        /// </summary>
        public static bool ForceUpdate
        {
            get;
            set;
        }

        public static Process ParentProcess
        {
            get;
            set;
        }

        public static string ParentProcessPath
        {
            get;
            set;
        }

        public static bool CaasMode
        {
            get; 
            set;
        }

        /// <summary>
        /// This is non-null only in the relaunched temp copy, which is how SafeMain avoids
        /// relaunching again.
        /// </summary>
        public static string CopiedFrom
        {
            get;
            set;
        }

        public static bool ForceCopy
        {
            get;
            set;
        }

        public static string CaasIDNumber
        {
            get;
            set;
        }

        public static string RegUserPath
        {
            get;
            set;
        }

        public static string WorkingDir
        {
            get;
            set;
        }

        public static string SoftwareName
        {
            get;
            set;
        }

        /// <summary>
        /// Either "" or "-d"; it selects the template variants and the German or French texts
        /// throughout.
        /// </summary>
        public static string LanguageSuffix
        {
            get;
            set;
        }

        /// <summary>
        /// Created only by ProcessUpdate, so it is null throughout CaasMode runs.
        /// </summary>
        public static UpdateEngine UpdateEngine
        {
            get;
            set;
        }

        /// <summary>
        /// Opened writable; OpenSubKey returns null when the subkey does not exist, so callers must
        /// check.
        /// </summary>
        public static RegistryKey OpenSoftwareRegistryKey()
        {
            return Registry.CurrentUser.OpenSubKey (@"Software\" + Program.RegUserPath, true);
        }

        public static string LicensingRegKey
        {
            get
            {
                // Example: RegUserPath A\B gives HKEY_CURRENT_USER\Software\A\B\Licensing, the
                // subkey ProcessCaasMode deletes.
                return @"HKEY_CURRENT_USER\Software\" + Program.RegUserPath + @"\" + Program.LicensingKeyName;
            }
        }


        //	Some constants
        public const string LicensingKeyName = "Licensing";
        public const string SoftwareKeyName = "Software";

        private const int OS_ANYSERVER = 29;

        //	Our notification message.

        private static string notificationMessage;


        //	Application state general access

        private static readonly List<string> userMessages = new List<string>();
        /// <summary>
        /// Filled in SafeMain before arguments are parsed; -language accepts only these entries.
        /// </summary>
        private static List<string> knownLanguages = new List<string>();


        /// <summary>
        /// kernel32 imports for the named semaphore used by AvoidMultipleInstances.
        /// </summary>
        private static class Win32Semaphore
        {
            public const int ERROR_ALREADY_EXISTS = 183;

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern public System.IntPtr CreateSemaphore(System.IntPtr securityAttributes,
                                                                 int initialCount,
                                                                 int maximumCount,
                                                                 string name);

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern public void CloseHandle(System.IntPtr handle);
        }

        /// <summary>
        /// The shlwapi function is bound by ordinal rather than by name; IsServerOS wraps every
        /// call in a try block.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError=true)]
        static extern private bool IsOS(int os);
    }
}
