/*
 * Reads one product's setup key under HKEY_LOCAL_MACHINE\Software\Quanotra to get its installed
 * version, install ID and install folder, and starts a version check that reports back through a
 * callback. The public constructor chains into the private one, which maps the short product name
 * to a registry sub path and an install-ID value name. Only when a sub path is found does it keep
 * the path and callback and call CheckUpdate, which cleans the version, builds a machine
 * fingerprint and passes them to VersionChecker.Create. For an unknown name only SoftUrlName is
 * set, and VersionChecker stays null.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Globalization;

namespace Quanotra.CresusUpdater
{
	public sealed class SoftwareUpdate
	{
		public SoftwareUpdate(SoftwareRecord record, Action<SoftwareUpdate> callback): this (record.UrlName, callback)
		{
			// This runs only after the chained constructor, including its CheckUpdate call, has
			// finished, so the record is still null while the check is being created.
			this.record = record;
		}

		private SoftwareUpdate(string softUrlName, Action<SoftwareUpdate> callback)
		{
			var registrySubPath = SoftwareUpdate.GetRegistrySubPath (softUrlName);
			var registryInstallIDKey = SoftwareUpdate.GetRegistryInstallID (softUrlName);

			if (!string.IsNullOrEmpty (registrySubPath))
			{
				this.registrySoftwarePath = "HKEY_LOCAL_MACHINE\\Software\\Quanotra\\" + registrySubPath;
				this.registryInstallIDKey = registryInstallIDKey;
				// The "Cresus_" prefix is added on both branches, so SoftUrlName is the same
				// whether or not the product is known.
				this.softUrlName = "Cresus_" + softUrlName;
				this.callback = callback;

				this.CheckUpdate ();
			}
			else
			{
				this.softUrlName = "Cresus_" + softUrlName;
			}
		}

		public string SoftUrlName
		{
			get
			{
				return this.softUrlName;
			}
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
			// Products mapped to no value name get an empty ID, while a known value name that is
			// missing from the registry gives "..." instead.
			if (string.IsNullOrEmpty (this.registryInstallIDKey))
			{
				return "";
			}
			else
			{
				// A missing value or key path yields "...".
				var installID = Registry.GetValue (this.registrySoftwarePath, this.registryInstallIDKey, "...");
				return (string) installID ?? "...";
			}
		}

		public string GetInstallDir()
		{
			var installDir = Registry.GetValue (this.registrySoftwarePath, "InstallDir", "");
			return (string) installDir ?? "";
		}

		public bool CheckIfTerminalServerCompatible()
		{
			var serialID = this.GetInstallID ();

			// An empty version means the Version value is missing, and the product then counts as
			// compatible without looking at the serial.
			if (string.IsNullOrEmpty (this.GetInstalledVersion ()))
			{
				return true;
			}

			// ancient serials compatible with terminal server: 828 and 826
			// pws serial pattern compatible with terminal server:
			//     general pws scheme compatible if 4th..8th chars are "00-95", "00-96", or "00-92"
			//        (other negative)
			if (serialID.StartsWith("82800") || serialID.StartsWith("82600"))
			{
				return true;
			}
			// Only 24-character serials are checked by pattern; characters 3 to 7 must be one of
			// the three listed groups.
			if (serialID.Length == 24)
			{
				if (serialID.Substring(3, 5) == "00-95" || serialID.Substring(3, 5) == "00-96" || serialID.Substring(3, 5) == "00-92")
				{
					// PWS serial
					return true;
				}
			}
			return false;
		}

		public bool CheckIfDemoVersion()
		{
			// only a demo version has spaces in version
			return this.GetInstalledVersion().Contains(" ");
		}

		public bool CheckIfAutomaticUpdateWithIdAllowed()
		{
			var serialID = this.GetInstallID ();

			// general pws scheme serials "-96" or "-92" are not allowed to update automatically with id
			if (serialID.Length == 24)
			{
				if (serialID.Substring(5, 3) == "-96" || serialID.Substring(5, 3) == "-92")
				{
					return false;
				}
			}

			return true;
		}

		public static string GetMachineFingerprint()
		{
			var fingerprint = new StringBuilder();

			// Program.UpdateEngine must already exist, because the fingerprint begins with its
			// machine GUID.
			fingerprint.Append(Program.UpdateEngine.MachineGuid.ToString());
			fingerprint.Append ("/");
			fingerprint.Append (Environment.MachineName);
			fingerprint.Append (":");
			fingerprint.Append (Environment.UserName);
			fingerprint.Append ("/");
			// The result has the form guid/machine:user/major.minor.build:cpus. TelemetryCollector
			// splits it on '/' and relies on the GUID being field 0 and the OS part being field 2.
			fingerprint.AppendFormat(
				CultureInfo.InvariantCulture, "{0}.{1}.{2}:{3}",
				Environment.OSVersion.Version.Major,
				Environment.OSVersion.Version.Minor,
				Environment.OSVersion.Version.Build,
				Environment.ProcessorCount);

			return SoftwareUpdate.Filter (fingerprint.ToString());
		}

		private void CheckUpdate()
		{
			string version   = this.GetInstalledVersion ();
			string installID = this.GetInstallID ();

			string machineFingerprint = SoftwareUpdate.GetMachineFingerprint ();

			// Anything after the first space, such as the demo marker, is dropped before the
			// version goes to the checker.
			version = SoftwareUpdate.GetCleanVersion (version);

			this.checker = VersionChecker.Create (this.softUrlName, version, installID, machineFingerprint, delegate (object sender, EventArgs e)
			{
				// The callback receives this instance, so the caller can read VersionChecker and
				// SoftwareRecord from it.
				this.callback (this);
			});
		}

		private string GetInstalledVersion()
		{
			var installedVersion = Registry.GetValue (this.registrySoftwarePath, "Version", "");
			return (string) installedVersion ?? "";
		}

		private static string GetCleanVersion(string version)
		{
			if (string.IsNullOrEmpty (version))
			{
				return "";
			}
			if (version.Contains (" "))
			{
				// For example, "12.3.0 x" becomes "12.3.0".
				return version.Split (' ')[0];
			}
			return version;
		}

		private static string GetRegistrySubPath(string urlName)
		{
			// This match is case-sensitive, unlike GetRegistryInstallID, so "compta" yields no sub
			// path and no update check.
			switch (urlName)
			{
				case "AV":
					return @"Crésus Achats Ventes\Setup";
				case "Compta":
					return @"Cresus\Setup";
				case "Doc":
					return @"Cresus Documents\Setup";
				case "ETran":
					return @"Cresus FTX\Setup";
				case "Fact":
					return @"Cresus Facturation\Setup";
				case "Graphe":
					return @"Cresus Graphe\Setup";
				case "PE":
					return @"Cresus Gestion PE\Setup";
				case "NMC":
					return @"CresusNMC\Setup";
				case "Sal":
					return @"Cresus Salaires\Setup";
				default:
					return "";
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
				default:
					return "";
			}
		}

		private static string Filter(string text)
		{
			var buffer = new StringBuilder ();

			var filter = text.ToLowerInvariant ();
			// The text is lowercased first, then every character outside a-z, 0-9, '-', '.', '/'
			// and ':' is dropped; "Name_1" becomes "name1".
			foreach (var c in filter)
			{
				if (((c >= '0') && (c <= '9')) ||
					((c >= 'a') && (c <= 'z')) ||
					(c == '-') ||
					(c == '.') ||
					(c == '/') ||
					(c == ':'))
				{
					buffer.Append (c);
				}
			}

			return buffer.ToString ();
		}

		/// <summary>
		/// This is the full registry key path including the hive, as Registry.GetValue expects; it
		/// stays null for unknown products.
		/// </summary>
		private readonly string registrySoftwarePath;
		private readonly string registryInstallIDKey;
		private readonly string softUrlName;
		private readonly Action<SoftwareUpdate> callback;
		private readonly SoftwareRecord record;
		private VersionChecker checker;
	}
}
