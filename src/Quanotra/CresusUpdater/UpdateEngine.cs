/*
 * Holds per-product update records and extra key/value settings for the current user. It loads
 * them from two files in local app data when constructed and writes them back on SaveSettings.
 * CresusUpdater.settings holds a "warn-mode:" line and one "rec:" line per record in
 * SoftwareRecord's pipe format; CresusUpdater-01.settings holds tab-separated key/value lines. The
 * machine GUID comes from GlobalSettings, which is loaded before the records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;

namespace Quanotra.CresusUpdater
{
	public class UpdateEngine
	{
		public UpdateEngine()
		{
			this.records = new Dictionary<string, SoftwareRecord> ();
			this.moreSettings = new Dictionary<string, string> ();

			var localAppData = Folders.GetLocalAppData ();
			var commonAppData = Folders.GetCommonAppData ();

			this.settingsPath = Path.Combine (localAppData, "CresusUpdater.settings");
			this.moreSettingsPath = Path.Combine (localAppData, "CresusUpdater-01.settings");

			try
			{
				Folders.Ensure (localAppData);
				Folders.Ensure (commonAppData);
			}
			catch (Exception e)
			{
				Trace.WriteLine ("Exception: " + e.Message);
				// The updater cannot keep its settings without these folders, so it exits with
				// code 1.
				Environment.Exit (1);
			}

			this.globalSettings = new GlobalSettings ();
			this.LoadGlobalSettings ();

			this.LoadSettings ();
		}

		public WarnMode WarnMode { get; set; }

		public string LastMessageId { get; set; }

		public bool FirstTimeToday { get; set; }

		public Guid MachineGuid
		{
			get
			{
				return this.globalSettings.MachineGuid;
			}
		}

		public void LoadSettings()
		{
			try
			{
				// First collect infos and then parse the file, because
				// it is technically possible to have multiple last
				// notification dates in the file settings (multiple
				// rec: lines)!

				this.FirstTimeToday = true;
				if (File.Exists(this.settingsPath))
				{
					var info = new FileInfo(this.settingsPath);
					var today = System.DateTime.Now;
					// Days are keyed as year*1000 + dayOfYear, so day 45 of year Y gives
					// Y*1000+45, and any change of day or year gives a different key. SaveSettings
					// rewrites this file, so a later load on the same day reports false.
					int epoch = info.LastWriteTime.DayOfYear + info.LastWriteTime.Year*1000;
					int now = today.DayOfYear + today.Year*1000;

					// Date needs to be exactly the same day !
					this.FirstTimeToday = epoch != now;

					foreach (string text in File.ReadAllLines(this.settingsPath))
					{
						try
						{
							if (text.StartsWith("rec:"))
							{
								var record = SoftwareRecord.Parse(text.Substring(4));
								// A later "rec:" line for the same UrlName replaces an earlier
								// one. Parse reads only the name, both versions and the date, so
								// ProductName, NotifyNewVersion and ProductInstallID start at
								// their defaults.
								this.records[record.UrlName] = record;
							}
							else if (text.StartsWith("warn-mode:"))
							{
								var mode = text.Split(':')[1];
								// Enum.Parse is case-sensitive; a bad value throws, is traced, and
								// leaves WarnMode unchanged.
								this.WarnMode = (WarnMode) Enum.Parse(typeof (WarnMode), mode);
							}
						}
						catch (Exception e)
						{
							Trace.WriteLine ("Exception: " + e.Message);
						}
					}
				}

				if (File.Exists(this.moreSettingsPath))
				{
					// The values are cleared only if the file exists, so values set by
					// WriteSetting survive a reload when the file is missing.
					this.moreSettings.Clear ();
					foreach (string line in File.ReadAllLines (this.moreSettingsPath))
					{
						if (line.Contains ("\t"))
						{
							var tokens = line.Split ('\t');
							// Lines with more than one tab are ignored, so a value that contains a
							// tab is lost on the next load.
							if (tokens.Length == 2)
							{
								this.moreSettings[tokens[0]] = tokens[1];
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine ("Exception: " + e.Message);
			}
		}

		public string ReadSetting(string key)
		{
			string value;
			// Returns null for an unknown key.
			moreSettings.TryGetValue (key, out value);
			return value;
		}

		public void WriteSetting(string key, string value)
		{
			this.moreSettings[key] = value;
		}

		public void LoadGlobalSettings()
		{
			this.globalSettings.Load ();
		}

		public void SaveSettings()
		{
			try
			{
				this.WriteSettings();
				this.WriteMoreSettings();
			}
			catch (Exception e)
			{
				Trace.WriteLine ("Exception: " + e.Message);
			}
		}

		public IList<SoftwareRecord> GetAvailableUpdates()
		{
			var list = new List<SoftwareRecord>();

			foreach (var record in this.records.Values)
			{
				if (record.NotifyNewVersion)
				{
					list.Add(record);
				}
			}

			// The sort uses SoftwareRecord.CompareTo, which orders by UrlName.
			list.Sort();

			return list;
		}

		public SoftwareRecord GetRecord(string urlName, string productName)
		{
			SoftwareRecord record;

			if (!this.records.TryGetValue (urlName, out record))
			{
				record = new SoftwareRecord()
				{
					UrlName = urlName
				};

				this.records.Add(urlName, record);
			}

			// ProductName is not stored on disk, so it is refreshed on every lookup.
			record.ProductName = productName;
			return record;
		}

		public static string FormatVersion(string version)
		{
			if (string.IsNullOrEmpty (version))
			{
				return version;
			}

			var items = version.Split ('.');
			return string.Join (".", items, 0, 3);
		}

		public static long GetNumericVersion(string version)
		{
			var items = version.Split('.');
			long value = 0;

			foreach (var item in items)
			{
				int i;
				if (int.TryParse (item, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				{
					value += i;
				}

				// Each part is added and then shifted by 10000, including after the last one;
				// "1.2.3" gives 1000200030000. Parts that are not numbers count as 0, and parts
				// from 10000 upward would overlap the next one.
				value *= 10000;
			}

			return value;
		}

		private void WriteSettings()
		{
			var list = new List<string>();

			list.Add("warn-mode:" + this.WarnMode.ToString());

			foreach (var record in this.records.Values)
			{
				list.Add("rec:" + record.ToString());
			}

			// The whole file is rewritten, so "rec:" lines keep only what SoftwareRecord.ToString
			// writes.
			File.WriteAllLines(settingsPath, list.ToArray());
		}

		private void WriteMoreSettings()
		{
			var list = new List<string>();

			foreach (var item in this.moreSettings)
			{
				list.Add (item.Key + "\t" + item.Value);
			}

			File.WriteAllLines(moreSettingsPath, list.ToArray());
		}

		private readonly Dictionary<string, SoftwareRecord> records;
		private readonly Dictionary<string, string> moreSettings;
		private readonly string settingsPath;
		private readonly string moreSettingsPath;
		private readonly GlobalSettings globalSettings;
	}
}
