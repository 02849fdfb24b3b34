/*
 * Connects one product's registry entries to a VersionChecker. The constructor maps the short
 * product name to a subkey under HKLM\Software\Quanotra and to the name of its install ID value.
 * An unknown name leaves the object unconfigured, with no checker. A known name starts the check
 * at once: the installed version, without any demo suffix, the install ID and a filtered machine
 * fingerprint go to VersionChecker.Create. The callback receives this instance when the checker
 * calls its delegate. The remaining methods classify the install ID and the version string.
 */
using System;

using CresusUpdater;
using Microsoft.Win32;
using System.Text;

namespace CresusUpdater
{
	public sealed class SoftwareUpdate
	{
		/// <summary>
		/// The chained constructor runs first, so the check has already started before record is
		/// assigned.
		/// </summary>
		public SoftwareUpdate(SoftwareRecord record, Action<SoftwareUpdate> callback)
			: this (record.UrlName, callback)
		{
			this.record = record;
		}

		private SoftwareUpdate(string softUrlName, Action<SoftwareUpdate> callback)
		{
			string subPath      = SoftwareUpdate.GetRegistrySubPath (softUrlName);
			string installIDkey = SoftwareUpdate.GetRegistryInstallID (softUrlName);
			
			// With an unknown name, every field stays null, checker stays null and callback is
			// never stored.
			if (string.IsNullOrEmpty (subPath))
			{
				return;
			}
			
			this.registrySoftwarePath = @"HKEY_LOCAL_MACHINE\Software\Quanotra\" + subPath;
			this.registryInstallIDKey = installIDkey;
			// The name passed to the checker gets the "Cresus_" prefix, for example
			// "Cresus_Compta".
			this.softUrlName          = "Cresus_" + softUrlName;
			this.callback             = callback;
			
			this.CheckUpdate ();
		}

		public VersionChecker VersionChecker
		{
			get
			{
				return this.checker;
			}
		}
		
		public SoftwareRecord SoftwareRecord
		{
			get
			{
				return this.record;
			}
		}

		public string GetInstallID()
		{
			// Products whose ID value has no name, such as unknown names, report an empty ID.
			if (string.IsNullOrEmpty (this.registryInstallIDKey))
			{
				return "";
			}
			
			// Returns "..." when the value or its key is missing.
			return (string) Registry.GetValue (this.registrySoftwarePath, this.registryInstallIDKey,   "...") ?? "...";
		}

		/// <summary>
		/// Returns true when no version is installed, when the ID starts with one of two node-lock
		/// prefixes, or when a 24-character ID has one of three listed codes in characters 3 to 7.
		/// Every other ID returns false.
		/// </summary>
		public bool CheckIfTerminalServerCompatible()
		{
			string id = this.GetInstallID ();
			string iv = this.GetInstalledVersion ();
			
			if (string.IsNullOrEmpty (iv))
			{
				//	No version installed. Never mind.
				
				return true;
			}
			
			if ((id.StartsWith ("82800"))
				||
				(id.StartsWith ("82600")))
			{
				//	Terminal Server Node lock is enabled.
				
				return true;
			}
			
			if (id.Length == 24)
			{
				//	No MAC address forced, check the site :
				
				//	* 00-XX = Location (Cresus 00-90 + Demo 00-91/95/96/97)
				//	* YY-XX = Products (Comptabilité 00-90 + Rh/Salaires YY-10)
				//	* XX-YY = Site (Cresus 1-99 + Demo YY-00/96/97)
				//	* XX-XX = Client (1-9999, 0000=demo)

				if ((id.Substring (3, 5) == "00-95")
					||
					(id.Substring (3, 5) == "00-96")
					||
					(id.Substring (3, 5) == "00-92"))
				{
					return true;
				}
			}

			return false;
		}
		
		public bool CheckIfDemoVersion()
		{
			string iv = this.GetInstalledVersion ();
			
			// A space marks the demo suffix that GetCleanVersion strips.
			if (iv.Contains (" "))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false only for 24-character IDs with "-96" or "-92" in characters 5 to 7. Any
		/// other length or code returns true.
		/// </summary>
		public bool CheckIfAutomaticUpdateWithIdAllowed ()
		{
			string id = this.GetInstallID ();
			
			if (id.Length == 24)
			{
				//	No MAC address forced, check the site :
				
				//	* 00-XX = Location (Cresus 00-90 + Demo 00-91/95/96/97)
				//	* YY-XX = Products (Comptabilité 00-90 + Rh/Salaires YY-10)
				//	* XX-YY = Site (Cresus 1-99 + Demo YY-00/96/97)
				//	* XX-XX = Client (1-9999, 0000=demo)

				if ((id.Substring (5, 3) == "-96")
					||
					(id.Substring (5, 3) == "-92"))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Builds "guid/machine:user/major.minor.build:cpus" and then filters it. This reads
		/// Program.UpdateEngine, so the engine must exist before any check runs.
		/// </summary>
		public static string GetMachineFingerprint()
		{
			StringBuilder b = new StringBuilder ();

			b.Append (Program.UpdateEngine.MachineGuid.ToString ());
			b.Append ("/");
			b.Append (System.Environment.MachineName);
			b.Append (":");
			b.Append (System.Environment.UserName);
			b.Append ("/");
			b.AppendFormat (System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}.{2}:{3}",
				System.Environment.OSVersion.Version.Major,
				System.Environment.OSVersion.Version.Minor,
				System.Environment.OSVersion.Version.Build,
				System.Environment.ProcessorCount);

			return SoftwareUpdate.Filter (b.ToString ());
		}

		private void CheckUpdate()
		{
			string iv = this.GetInstalledVersion ();
			string id = this.GetInstallID ();
			string f  = SoftwareUpdate.GetMachineFingerprint ();
			
			// Only the part before the demo suffix is sent, so "1.2.3 DemoXX" becomes "1.2.3".
			iv = SoftwareUpdate.GetCleanVersion (iv);

			this.checker = VersionChecker.Create (this.softUrlName, iv, id, f,
				delegate { this.callback (this); });
		}

		private string GetInstalledVersion()
		{
			// A missing key or a missing value both give "", which the callers treat as not
			// installed.
			return (string) Registry.GetValue (this.registrySoftwarePath, "Version", "") ?? "";
		}

		private static string GetCleanVersion(string version)
		{
			if (string.IsNullOrEmpty (version))
			{
				return "";
			}
			
			if (version.Contains (" "))
			{
				//	The code below is executed when the software was locked as a
				//	demo version (it is then displayed in the registry as
				//	"1.2.3 DemoXX" instead of "1.2.3").

				return version.Split (' ')[0];
			}

			return version;
		}

		private static string GetRegistrySubPath(string urlName)
		{
			// The match is exact and case-sensitive, while GetRegistryInstallID lowercases its
			// input. So "compta" gets an empty subpath, and the object stays unconfigured.
			switch (urlName)
			{
				case "AV":       return @"Crésus Achats Ventes\Setup";
				case "Compta":   return @"Cresus\Setup";
				case "Doc":      return @"Cresus Documents\Setup";
				case "ETran":    return @"Cresus FTX\Setup";
				case "Fact":     return @"Cresus Facturation\Setup";
				case "Graphe":   return @"Cresus Graphe\Setup";
				case "PE":       return @"Cresus Gestion PE\Setup";
				case "NMC":      return @"CresusNMC\Setup";
				case "Sal":      return @"Cresus Salaires\Setup";
				default:		 return "";
			}
		}

		private static string GetRegistryInstallID(string urlName)
		{
			switch (urlName.ToLowerInvariant ())
			{
				case "av":
				case "compta":
				case "etran":
				case "fact":
				case "nmc":
				case "sal":
				case "pe":
					return "InstallID";

				case "doc":
				case "graphe":
					return "ID";

				default:		 return "";
			}
		}
		
		/// <summary>
		/// Lowercases the text, then keeps only ASCII letters, digits and the characters : / - .
		/// and drops the rest. Spaces and accented letters are dropped, so "PC 1/Jé" becomes
		/// "pc1/j".
		/// </summary>
		private static string Filter(string text)
		{
			StringBuilder result = new StringBuilder ();
			System.IO.StringReader reader = new System.IO.StringReader (text.ToLowerInvariant ());
			
			while (true)
			{
				int read = reader.Read ();
				
				if (read < 0)
				{
					break;
				}
				
				char c = (char) read;
				
				if (((c >= '0') && (c <= '9'))
					||
					((c >= 'a') && (c <= 'z')))
				{
					result.Append (c);
					continue;
				}
				
				switch (c)
				{
					case ':':
					case '/':
					case '-':
					case '.':
						result.Append (c);
						break;
				}
			}
			
			return result.ToString ();
		}
		
		private readonly string						registrySoftwarePath;
		private readonly string						registryInstallIDKey;
		private readonly string						softUrlName;
		private readonly Action<SoftwareUpdate>		callback;
		private readonly SoftwareRecord				record;
		
		/// <summary>
		/// Stays null when the product name is not mapped, because CheckUpdate never runs.
		/// </summary>
		private VersionChecker						checker;
	}
}
