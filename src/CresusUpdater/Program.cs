/*
 * Entry point of the updater, which runs in one of two modes chosen by the command line. With the
 * CaaS identification switch, it fetches account data, writes it into the user's registry, reports
 * failures in a message box and returns a numeric code. Otherwise it may first relaunch a
 * temporary copy of itself, then takes a named system semaphore to stay single-instance and builds
 * one update record per known product. It then shows server notices and terminal-server warnings,
 * runs the notification UI once a day unless forced, and uploads telemetry before saving settings.
 * Parsed options live in static properties read throughout.
 */
namespace CresusUpdater
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Resources;
    using System.Runtime.InteropServices;
    using Quanotra.Common.Debug;
    using Microsoft.Win32;

    static class Program
    {
        /// <summary>
        /// Native named-semaphore calls. Only creation is used below, and the returned handle is
        /// not kept, so the name stays held until the process exits.
        /// </summary>
        private static class Win32Semaphore
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr CreateSemaphore
            (
                IntPtr securityAttributes,
                int initialCount,
                int maximumCount,
                string name
            );

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern void CloseHandle(IntPtr handle);
        }

        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
        private static extern bool IsOS(int os);

        [STAThread]
        static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // An empty suffix selects the French server page and product names; it is set to "-d"
            // below for German.
            Program.LanguageSuffix = "";

            // Must be filled before argument parsing, since -language accepts only these codes.
            Program.knownLanguages.Add("fr");
            Program.knownLanguages.Add("de");

            //	Initialize the exception management :

            Quanotra.Common.Debug.GeneralExceptionCatcher.Setup();
            Quanotra.Common.Debug.GeneralExceptionCatcher.AbortOnException = true;
            // Element 0 of the command-line array is the executable path; its bare name is used to
            // locate the satellite resource assembly when copying.
            string exeFullName = System.Environment.GetCommandLineArgs()[0];
            string process     = System.IO.Path.GetFileNameWithoutExtension(exeFullName);

            // Parsing runs before the culture test below. An explicit -language=de sets de-CH and
            // so yields the "-d" suffix, while -language=fr on a German system keeps the suffix
            // empty.
            Program.ProcessCommandLineArguments(args);
            
			// Select the language suffix depending on the culture
			if (System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "de")
        	{
            	Program.LanguageSuffix = "-d";
        	}

            System.Diagnostics.Trace.WriteLine("Starting from " + exeFullName);
            System.Diagnostics.Trace.WriteLine("Command line: " + System.Environment.CommandLine);

            //  Bear in mind that the updater can run in two distinct modes.
            //
            //  The CaaS mode is activated through a command line switch.

            ReturnCode errorCode;

            if (Program.CaasMode)
            {
                errorCode = Program.ProcessCaasMode();

                CaasInfo.Dump();
            }
            else
            {
                // The copy is started before the single-instance check, so that this process does
                // not hold the semaphore when the copy takes it.
                if (Program.ForceCopy && Program.CopiedFrom == null)
                {
                    // Does not return: it exits this process after starting the copy, or with code
                    // 1 on a copy failure. The relaunched copy receives -copied-from, which sets
                    // CopiedFrom and stops it from copying again.
                    Program.RestartFromTempCopy (args, exeFullName, process);
                }

                // Exits with code 0 when another process already created the semaphore name.
                Program.AvoidMultipleInstances();

                Program.ProcessUpdate();

                errorCode = ReturnCode.OK;
            }

            return (int)errorCode;
        }

        #region Error messages

        /// <summary>
        /// Only %softname% is substituted. If SoftwareName was never set, Replace with a null value
        /// removes the placeholder.
        /// </summary>
        private static void ReplacePlaceholders(ref string message)
        {
            message = message.Replace("%softname%", Program.SoftwareName);
        }

        /// <summary>
        /// moreinfo fills the {0} slot of the messages that have one, and the default case shows
        /// the numeric code instead. ProcessCaasMode passes its error text as moreinfo and its
        /// extra detail as detailederrormessage.
        /// </summary>
        private static void ShowErrorMessage(ReturnCode errorcode, string moreinfo, string detailederrormessage)
        {
            string message;

            switch (errorcode)
            {
                case ReturnCode.WebServiceError:
                    message = string.Format(CresusUpdater.ErrorMessages.WebServiceError, moreinfo);
                    break;

                case ReturnCode.DatabaseSelectionError:
                    message = CresusUpdater.ErrorMessages.DatabaseSelectionError;
                    break;

                case ReturnCode.DataBaseConnexionError:
                    message = CresusUpdater.ErrorMessages.DataBaseConnexionError;
                    break;

                case ReturnCode.QueryError:
                    message = CresusUpdater.ErrorMessages.QueryError;
                    break;

                case ReturnCode.NoLicenseFile:
                    message = string.Format(CresusUpdater.ErrorMessages.NoLicenseFile, moreinfo);
                    break;

                case ReturnCode.NoUserID:
                // A missing user ID and a missing licence show the same message.
                case ReturnCode.NoLicense:
                    message = CresusUpdater.ErrorMessages.NoLicence;
                    break;
                    
                case ReturnCode.NoMoreLicenses:
                    message = string.Format(CresusUpdater.ErrorMessages.NoMoreLicences, moreinfo);
                    break;

                case ReturnCode.ProtocollError:
                    message = CresusUpdater.ErrorMessages.CantConnectToServer;
                    break;

                default:
                    message = string.Format(CresusUpdater.ErrorMessages.UnknownError, (int)errorcode);
                    break;
            }

            //  Add an introduction which indicates that the error message comes from the updater
            message = CresusUpdater.ErrorMessages.ErrorIntroductionText + message;

            // Runs after the introduction is prefixed, so placeholders in it are replaced too; the
            // detailed text appended afterwards is left unchanged.
            ReplacePlaceholders(ref message);

            //  Add detailed error information (if provided) to the message
            if (detailederrormessage != null)
            {
                message += "\r\n\r\n" + CresusUpdater.ErrorMessages.ExtendedErrorInformation + "\r\n" + detailederrormessage;
            }

            System.Windows.Forms.MessageBox.Show(message, Program.SoftwareName + " (Crésus as a Service)",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
        }

        #endregion

        /// <summary>
        /// When GetInfo yields no data, its code is the result. When it yields data, the code from
        /// SetRegistryValues replaces it, even if GetInfo had reported an error. A non-OK result is
        /// shown to the user before being returned.
        /// </summary>
        private static ReturnCode ProcessCaasMode()
        {
            // The old licensing sub-key is removed only when the user path contains "Quanotra";
            // DeleteSubKey with false does not throw when the sub-key is absent.
            if (Program.RegUserPath != null && Program.RegUserPath.Contains("Quanotra"))
            {
                //  Delete the old licensing sub-key, if any.
                using (RegistryKey licKey = Program.OpenSoftwareRegistryKey())
                {
                    // OpenSubKey gives null when the user's software key does not exist, and then
                    // nothing is deleted.
                    if (licKey != null)
                    {
                        licKey.DeleteSubKey(LicensingKeyName, false);
                    }
                }
            }

            string errorMessages = null;
            string moreInfo = null;
            
            ReturnCode errorCode = CaasDownloader.GetInfo (out Dictionary<string, string> data, out errorMessages, out moreInfo);

            if (data != null)
            {
                //  We have retrieved the data successfully. We can now modify the registry in order
                //  to override the server name and licensing keys.
                
                CaasRegistryModifier modifier = new CaasRegistryModifier ();

                errorCode = modifier.SetRegistryValues (data, out errorMessages);
            }

            if (errorCode != ReturnCode.OK)
            {
                ShowErrorMessage (errorCode, errorMessages, moreInfo);
            }

            return errorCode;
        }

        /// <summary>
        /// The original process always ends inside this method: with exit code 1 if any file step
        /// fails, otherwise with 0 after starting the copy. The copy uses a fixed name in the temp
        /// directory.
        /// </summary>
        private static void RestartFromTempCopy(string[] args, string programPath, string programName)
        {
            string tempPath = Path.GetTempPath ();
            string exePath  = Path.Combine (tempPath, "CresusUpdaterX.exe");

            try
            {
                //  Copy the executable into the temporary directory and also copy the resources, which
                //  are located in a sub-directory named after the two-letter ISO language.

                byte[] exeBytes = File.ReadAllBytes (programPath);
                // An existing copy with the same name is overwritten.
                File.WriteAllBytes (exePath, exeBytes);

                string sourceDir   = Path.GetDirectoryName (programPath);
                string sourceDir_d = Path.Combine (sourceDir, "de");

                string finalDir   = Path.GetDirectoryName (exePath);
                string finalDir_d = Path.Combine (finalDir, "de");

                if (!Directory.Exists (finalDir_d))
                {
                    Directory.CreateDirectory (finalDir_d);
                }

                // Only the German satellite assembly is copied, renamed to match the copied
                // executable. A missing source file throws and ends the process with code 1.
                byte[] dlldataBytes = File.ReadAllBytes(Path.Combine(sourceDir_d, programName + ".resources.dll"));
                File.WriteAllBytes (Path.Combine (finalDir_d, "CresusUpdaterX.resources.dll"), dlldataBytes);
            }
            catch
            {
                Environment.Exit (1);
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder ();
            
            // The marker argument comes first, and each original argument is re-quoted; args
            // {-force-copy} give "-copied-from=<path>" "-force-copy". The parser later trims any
            // quotes left around values.
            builder.Append("\"-copied-from=");
            builder.Append (programPath);
            builder.Append("\"");

            foreach (string arg in args)
            {
                builder.Append (" \"");
                builder.Append (arg);
                builder.Append ("\"");
            }

            Process.Start(exePath, builder.ToString ());
            Environment.Exit (0);
        }
        
        /// <summary>
        /// Each argument is either name=value or a bare flag, and unknown names are ignored. An
        /// argument with two or more '=' signs matches neither form: a=b=c splits into three parts
        /// and is skipped.
        /// </summary>
        private static void ProcessCommandLineArguments(string[] args)
        {
            //	Command line parsing

            string[] t;
            string   p, v;

            foreach (string arg in args)
            {
                t = arg.Split ('=');

                if (t.Length == 2)
                {
                    p = t[0];
                    // Trims quotes left around the value, so -workingdir="x" yields x.
                    v = t[1].Trim('"');

                    switch (p)
                    {
                        case "-copied-from":
                            Program.CopiedFrom = v;
                            break;

                        case "-caasidentification":
                            Program.CaasIDNumber = v;
                            // Any identification value switches to registry mode, even an empty
                            // one, since "-caasidentification=" still splits into two parts.
                            Program.CaasMode = true;
                            break;

                        case "-reguserpath" :
                            Program.RegUserPath = v;
                            break ;

                        case "-workingdir":
                            Program.WorkingDir = v;
                            break;

                        case "-softwarename":
                            Program.SoftwareName = v;
                            break;

                        case "-language":
                            if (Program.knownLanguages.Contains(v))
                            {
                                // The culture is built as language plus "-CH", so de gives de-CH.
                                // The UI culture follows it, so resource lookups use the same
                                // language.
                                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(v + "-CH");
                                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                            }

                            break;
                    }
                }
                
                // A value-less argument is matched as a whole and case-sensitively, so
                // -Force-Update is ignored.
                if (t.Length == 1)
                {
                    switch (arg)
                    {
                        case "-force-update":
                            Program.ForceUpdate = true;
                            break;

                        case "-force-copy":
                            Program.ForceCopy = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Update records are created before the notice and warning dialogs. The notification form
        /// runs only on the first run of the day or when forced. Settings are saved only after the
        /// telemetry upload has been waited for.
        /// </summary>
        private static void ProcessUpdate()
        {
            // Stored in the static property because HandleNewSoftwareAvailable and other code
            // reach the engine through Program.
            Program.UpdateEngine = new UpdateEngine ();

            List<SoftwareUpdate> updates = Program.GetSoftwareUpdates ();
            List<string> incompatibleSoftwares = Program.GetIncompatibleSoftwares (updates);

            Program.ProcessNotificationMessage ();
            Program.DisplayIncompatibleWarning (incompatibleSoftwares);

			if (Program.UpdateEngine.FirstTimeToday || Program.ForceUpdate)
            {
                // The form is not kept in a variable. Application.Run without a form blocks until
                // the message loop is ended elsewhere.
                new NotificationForm ();
	
	            System.Windows.Forms.Application.Run ();
            }

            // The fingerprint is a '/'-separated string. TelemetryCollector uses its first part as
            // the client id and, for the product report, the next two parts as machine and OS.
            string machineId = SoftwareUpdate.GetMachineFingerprint ();

            // The history files are uploaded in the background; WaitForUpload waits for it.
            TelemetryCollector collector = new TelemetryCollector ();
            collector.Collect ();
            System.Threading.ThreadPool.QueueUserWorkItem (x => collector.UploadData (machineId));
            
            // The product report is sent synchronously on this thread while the history upload
            // runs on the pool thread.
            TelemetryCollector.CollectSoftwares (updates, machineId);
            TelemetryCollector.WaitForUpload ();
            
            Program.UpdateEngine.SaveSettings ();
        }

        /// <summary>
        /// Each product entry is code|display name, and both parts go to GetRecord. Every
        /// SoftwareUpdate gets HandleNewSoftwareAvailable as its callback, and the list follows the
        /// order of GetProducts.
        /// </summary>
        private static List<SoftwareUpdate> GetSoftwareUpdates()
        {
            List<SoftwareUpdate> updates = new List<SoftwareUpdate> ();
            
            foreach (string p in Program.GetProducts())
            {
                string[] args = p.Split('|');

                var record = Program.UpdateEngine.GetRecord(args[0], args[1]);
                SoftwareUpdate update = new SoftwareUpdate(record, Program.HandleNewSoftwareAvailable);

                updates.Add (update);
            }

            return updates;
        }

        /// <summary>
        /// Collects the names of products whose update reports terminal-server incompatibility. The
        /// list is built on every run, but DisplayIncompatibleWarning shows it only under its own
        /// conditions.
        /// </summary>
        private static List<string> GetIncompatibleSoftwares(List<SoftwareUpdate> updates)
        {
            List<string> incompatible = new List<string> ();

            foreach (SoftwareUpdate u in updates)
            {
                if (!u.CheckIfTerminalServerCompatible ())
                {
                    incompatible.Add (u.SoftwareRecord.ProductName);
                }
            }

            return incompatible;
        }

        private static void DisplayIncompatibleWarning(List<string> incompatible)
        {
            // All three conditions must hold: a terminal-server session, a server edition of
            // Windows and at least one incompatible product.
            if (System.Windows.Forms.SystemInformation.TerminalServerSession && Program.IsServerOS () && incompatible.Count > 0)
            {
                string message = "";

                if (incompatible.Count == 1)
                {
                    message = string.Format (ProgramMessages.TerminalServerIncompatibleSingular, incompatible[0]);
                }
                else
                {
                    // For {A, B} this gives "A\n - B\n\n": the separator goes only between names,
                    // and the count 2 is passed alongside.
                    string softwarelist = string.Join ("\n - ", incompatible.ToArray ()) + "\n\n";
                    message = string.Format (ProgramMessages.TerminalServerIncompatiblePlural, incompatible.Count, softwarelist);
                }

                System.Windows.Forms.MessageBox.Show (message, ProgramMessages.Verification,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Only the display names differ by language; the codes before '|' are the same in both
        /// lists. Any suffix other than "-d" gets the French list.
        /// </summary>
        private static string[] GetProducts()
        {
            switch (Program.LanguageSuffix)
            {
                case "-d":
                    return new string[]
                    {
                        "AV|Crésus Einkauf Verkauf",
                        "Compta|Crésus Finanzbuchhaltung",
                        "Doc|Crésus Dokumente",
                        "ETran|Crésus E-transfert",
                        "Fact|Crésus Faktura",
                        "PE|Crésus Small Business",
                        "NMC|Crésus NRM Finanzbuchhaltung",
                        "Sal|Crésus Lohnbuchhaltung"
                    };
                    
                default:
                    return new string[]
                    {
                        "AV|Crésus Achats Ventes",
                        "Compta|Crésus Comptabilité",
                        "Doc|Crésus Documents",
                        "ETran|Crésus E-transfert",
                        "Fact|Crésus Facturation",
                        "PE|Crésus Gestion PE",
                        "NMC|Crésus Comptabilité NMC",
                        "Sal|Crésus Salaires"
                    };
            }
        }

        /// <summary>
        /// Creating a named semaphore succeeds even when the name already exists, so the last Win32
        /// error read right after the call tells whether another process created it first.
        /// </summary>
        private static void AvoidMultipleInstances()
        {
            var mutexName = "QuanotraCresusUpdater";

            //  Use a semaphore (easier to use in C#) to avoid multiple instances of the updater
            Program.Win32Semaphore.CreateSemaphore(IntPtr.Zero, 0, 1, mutexName);
            int errorCode = Marshal.GetLastWin32Error();

            if (errorCode == 183) // ERROR_ALREADY_EXISTS
            {
                Trace.WriteLine("Already running");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Callback given to every SoftwareUpdate. Demo installs and installs that do not allow
        /// automatic updates return early, without recording versions or flags.
        /// </summary>
        private static void HandleNewSoftwareAvailable(SoftwareUpdate update)
        {
            if ((update.CheckIfDemoVersion ()) ||
                (update.CheckIfAutomaticUpdateWithIdAllowed () == false))
            {
                return;
            }

            SoftwareRecord software = update.SoftwareRecord;
            VersionChecker checker = update.VersionChecker;
            System.DateTime now = DateTime.Now;

            string userMessage = checker.UserMessage;

            if (userMessage != null)
            {
                // Server messages are collected across products, and AddUserMessage drops
                // duplicates.
                Program.AddUserMessage (userMessage);
            }

            string newerVersion   = UpdateEngine.FormatVersion (checker.NewerVersion);
            string currentVersion = UpdateEngine.FormatVersion (checker.CurrentVersion);

            // Newer versus current is decided on the numeric forms. The formatted strings are only
            // stored and compared to detect a change of available version.
            long newerNumeric = UpdateEngine.GetNumericVersion (checker.NewerVersion);
            long currentNumeric = UpdateEngine.GetNumericVersion (checker.CurrentVersion);

            bool newerAvailable = newerNumeric > currentNumeric;
            bool versionHasChanged = software.AvailableVersion != newerVersion;
            // A product last notified six days ago gives 6 > 5, so a reminder is due even for the
            // same version. WarnOnlyOnNewUpdates turns these reminders off.
            bool oldNotification = (now - software.LastNotificationDate).TotalDays > 5;

            if (Program.UpdateEngine.WarnMode == WarnMode.WarnOnlyOnNewUpdates)
            {
                oldNotification = false;
            }

            // Installed and available versions are recorded on every call that passes the checks
            // above, even when no newer version exists.
            software.InstalledVersion = currentVersion;
            software.AvailableVersion = newerVersion;

            if (newerAvailable)
            {
                // Installed 1.2 with available 1.3 already recorded and notified two days ago:
                // there is no change and no reminder, so nothing is flagged unless -force-update
                // was given.
                if (versionHasChanged || oldNotification || Program.ForceUpdate)
                {
                    software.ProductInstallID = update.GetInstallID();
                    software.NotifyNewVersion = true;
                    software.LastNotificationDate = now;
                }
            }
        }
        
        /// <summary>
        /// Any failure of the native call, such as a missing entry point, counts as not a server.
        /// </summary>
        private static bool IsServerOS()
        {
            const int OS_ANYSERVER = 29;
            
            try
            {
                return Program.IsOS (OS_ANYSERVER);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the language-specific notice without exiting on error, so a failed download
        /// leaves the notice unset. A template is taken only when its [id:...] tag differs from the
        /// ID stored in settings.
        /// </summary>
        private static void ProcessNotificationMessage()
        {
            string template = WebReader.ReadTemplate($"{Program.ServerUrl}/load/updater-notification{Program.LanguageSuffix}.htm", false);

            if (template == null)
            {
                return;
            }

            int idTagStart = template.IndexOf("[id:");

            if (idTagStart >= 0)
            {
                //  Search for the closing "]" of the ID block
                int idTagEnd = template.IndexOf("]", idTagStart);
                // Four is the length of "[id:". A tag starting at index 10 in "...[id:abc]" ends
                // at 17, giving length 17 - 10 - 4 = 3 and the ID "abc".
                int length = idTagEnd - idTagStart - 4;

                //  Extract the ID from the template. This should be at least a date/time string,
                //  but might be something else as well.
                var id = template.Substring(idTagStart + 4, length);

                //  Read the previous notification ID from the settings, to detect whether the
                //  ID has changed or not (signalling a new notification)
                var prevId = Program.UpdateEngine.ReadSetting("notification-id") ?? "";

                // With no stored ID, the previous value is empty, so the first non-empty ID is
                // always taken, while an empty tag [id:] never is.
                if (id != prevId)
                {
                    //  This is a new notification - activate it by copying the content as
                    //  the new notification message
                    Program.UpdateEngine.WriteSetting("notification-id", id);
                    // The whole template, tag included, becomes the message; a template without a
                    // tag is never taken.
                    Program.notificationMessage = template;
                }
            }
        }

        public static string GetNotificationMessage()
        {
            return Program.notificationMessage;
        }

        public static string GetUserMessages()
        {
            // Returns null rather than an empty string when no message was added.
            if (Program.userMessages.Count > 0)
            {
                return string.Join ("\r\n", Program.userMessages.ToArray ());
            }
            else
            {
                return null;
            }
        }

        public static void AddUserMessage(string message)
        {
            if (userMessages.Contains (message))
            {
                return;
            }

            Program.userMessages.Add (message);
        }

        public static bool ForceUpdate
        {
            get;
            set;
        }

        public static bool ForceCopy
        {
            get;
            set;
        }

        public static bool CaasMode
        {
            get;
            set;
        }

        public static string CopiedFrom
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
            get; set;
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

        public static string LanguageSuffix
        {
            get;
            set;
        }

        public static UpdateEngine UpdateEngine
        {
            get;
            set;
        }

        /// <summary>
        /// Opens the key writable. The result is null when the key does not exist, and the caller
        /// disposes it.
        /// </summary>
        public static RegistryKey OpenSoftwareRegistryKey ()
        {
            //  Application from Crésus Suite open registry keys related to nominative data in:
            //  HKEY_CURRENT_USER\Software\ + RegUserPath\

            return Registry.CurrentUser.OpenSubKey("Software\\" + Program.RegUserPath, true);
        }

        public static string LicensingRegKey
        {
            get
            {
                // Full path including the hive name, rebuilt from RegUserPath on each read.
                return "HKEY_CURRENT_USER\\Software\\" + Program.RegUserPath + "\\Licensing";
            }
        }

        /// <summary>
        /// Address of the update, licence and telemetry server; the environment variable
        /// CRESUS_UPDATER_SERVER replaces the public one.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                // The variable is read on every access, so each caller sees its current value.
                return Environment.GetEnvironmentVariable ("CRESUS_UPDATER_SERVER") ?? "https://www.quanotra.ch";
            }
        }

        /// <summary>
        /// Distinct server messages in order of first addition, as joined by GetUserMessages.
        /// </summary>
        private static readonly List<string> userMessages = new List<string> ();

        /// <summary>
        /// Stays null until ProcessNotificationMessage accepts a new notice.
        /// </summary>
        private static string notificationMessage;

        private static List<string> knownLanguages = new List<string>();

        public const string SoftwareKeyName = "Software";

        public const string LicensingKeyName = "Licensing";
    }
}
