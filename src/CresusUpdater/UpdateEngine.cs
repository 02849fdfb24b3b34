/*
 * Keeps the updater's persistent state in three text files. A per-user file holds the warn mode
 * and one "rec:" line for each SoftwareRecord. A second per-user file holds tab-separated
 * key/value pairs. A machine-wide file holds the machine GUID. The constructor creates both
 * folders, ends the process if that fails, and then loads the global file before the user files.
 * Callers get records through GetRecord and change extra settings in memory, and nothing reaches
 * disk until SaveSettings. The global file is written only when a new GUID has to be generated.
 * Two static helpers trim version strings and turn them into numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Diagnostics;


namespace CresusUpdater
{
	public class UpdateEngine
	{
		public UpdateEngine()
		{
			this.records = new Dictionary<string, SoftwareRecord> ();
			this.moreSettings = new Dictionary<string, string> ();
			
			string localAppData  = Folders.GetLocalAppData ();
			string commonAppData = Folders.GetCommonAppData ();
			
			this.settingsPath = Path.Combine (localAppData, "CresusUpdater.settings");
			this.moreSettingsPath = Path.Combine (localAppData, "CresusUpdater-01.settings");

			this.globalSettingsPath = Path.Combine (commonAppData, "CresusUpdater (global).settings");
			
			try
			{
				Folders.Ensure (localAppData);
				Folders.Ensure (commonAppData);
			}
			catch (Exception exception)
			{
				Trace.WriteLine ("Exception: " + exception.Message);
				// Without these folders no settings can be read or written, so the process exits
				// with code 1.
				Environment.Exit (1);
			}
			
			this.LoadGlobalSettings ();
			this.LoadSettings ();
		}

		public WarnMode								WarnMode
		{
			get;
			set;
		}

		public string LastMessageId
		{
			get;
			set;
		}
		
		/// <summary>
		/// True when the settings file is missing or was last written on a different local day than
		/// today.
		/// </summary>
		public bool FirstTimeToday
		{
			get;
			set;
		}

		public Guid MachineGuid
		{
			get
			{
				return this.machineGuid;
			}
		}
		
		public void LoadSettings()
		{
			try
			{
				this.FirstTimeToday = true;

				if (File.Exists (this.settingsPath))
				{
					FileInfo file = new FileInfo (this.settingsPath);
					DateTime now  = DateTime.Now;
					
					// year*1000 + dayOfYear gives each calendar day its own number, for example
					// day 45 of year Y becomes Y*1000+45.
					int y1 = file.LastWriteTime.DayOfYear + file.LastWriteTime.Year * 1000;
					int y2 = now.DayOfYear + now.Year * 1000;
					
					this.FirstTimeToday = (y1 != y2);
					
					string[] lines = File.ReadAllLines (this.settingsPath);

					foreach (string text in lines)
					{
						// Each line has its own try, so one malformed line is traced and skipped
						// while the other lines still load.
						try
						{
							if (text.StartsWith ("rec:"))
							{
								SoftwareRecord record = SoftwareRecord.Parse (text.Substring (4));
								// The indexer is used rather than Add, so a later line for the
								// same UrlName replaces an earlier one.
								this.records[record.UrlName] = record;
							}
							else if (text.StartsWith ("warn-mode:"))
							{
								string[] items = text.Split (':');
								// An unknown name throws; only this line is then skipped.
								this.WarnMode = (WarnMode) Enum.Parse (typeof (WarnMode), items[1]);
							}
						}
						catch (Exception exception)
						{
							Trace.WriteLine ("Exception: " + exception.Message);
						}
					}
				}
				
				if (File.Exists (this.moreSettingsPath))
				{
					// The in-memory pairs are cleared only when the file exists. If it is missing,
					// the current values are kept.
					this.moreSettings.Clear ();

					string[] lines = File.ReadAllLines (this.moreSettingsPath);

					foreach (string line in lines)
					{
						if (line.Contains ("\t"))
						{
							string[] items = line.Split ('\t');
							
							// A line with more than one tab is dropped, so keys and values cannot
							// contain tabs.
							if (items.Length == 2)
							{
								this.moreSettings[items[0]] = items[1];
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine ("Exception: " + exception.Message);
			}
		}

		/// <summary>
		/// Returns null for an unknown key. WriteSetting changes only memory until SaveSettings.
		/// </summary>
		public string ReadSetting(string key)
		{
			string value;

			this.moreSettings.TryGetValue (key, out value);

			return value;
		}

		public void WriteSetting(string key, string value)
		{
			this.moreSettings[key] = value;
		}

		public void LoadGlobalSettings()
		{
			try
			{
				if (File.Exists (this.globalSettingsPath))
				{
					string[] lines = File.ReadAllLines (this.globalSettingsPath);

					foreach (string text in lines)
					{
						if (text.StartsWith ("machine:"))
						{
							// A malformed GUID throws and ends the scan. If no GUID was read
							// before it, a new one is generated below.
							this.machineGuid = new Guid (text.Substring (8));
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine ("Exception: " + exception.Message);
			}
			
			//	Check that there is at least a machine GUID; if there is none, generate
			//	one and save it.
			
			bool generateMachineGuid = false;
			
			if (this.machineGuid == Guid.Empty)
			{
				this.machineGuid = Guid.NewGuid ();
				generateMachineGuid = true;
			}
			
			//	Update the global settings if the Machine Guid is missing in the file system.
			
			try
			{
				if (generateMachineGuid)
				{
					List<string> lines = new List<string> ();
					
					lines.Add ("machine:" + this.machineGuid.ToString ());
					// This overwrites the whole global file with just the machine line.
					File.WriteAllLines (this.globalSettingsPath, lines.ToArray ());
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine ("Exception: " + exception.Message);
				
				//	Mark as obsolete, even if we could not write it.
				
				this.machineGuid = Guid.Empty;
			}
		}
		
		public void SaveSettings()
		{
			try
			{
				// If WriteSettings throws, WriteMoreSettings is skipped and the second file keeps
				// its old content.
				this.WriteSettings ();
				this.WriteMoreSettings ();
			}
			catch (Exception exception)
			{
				Trace.WriteLine ("Exception: " + exception.Message);
			}
		}

		public IList<SoftwareRecord> GetAvailableUpdates()
		{
			List<SoftwareRecord> list = new List<SoftwareRecord> ();
			
			// Only records flagged NotifyNewVersion are returned, sorted by UrlName through
			// CompareTo.
			foreach (SoftwareRecord record in this.records.Values)
			{
				if (record.NotifyNewVersion)
				{
					list.Add (record);
				}
			}
			
			list.Sort ();
			return list;
		}

		public SoftwareRecord GetRecord(string urlName, string productName)
		{
			SoftwareRecord record;
			
			// An unknown name creates and registers a new record, so later saves write it too.
			if (this.records.TryGetValue (urlName, out record) == false)
			{
				record = new SoftwareRecord
				{
					UrlName = urlName
				};
				
				this.records.Add (urlName, record);
			}
			
			// ProductName is replaced on every call, because the settings line does not store it.
			record.ProductName = productName;

			return record;
		}

		public static string FormatVersion(string version)
		{
			if (string.IsNullOrEmpty (version))
			{
				return version;
			}
			
			string[] parts = version.Split ('.');
			
			return string.Join (".", parts, 0, Math.Min (3, parts.Length));
		}
		
		/// <summary>
		/// Each part is added and then the total is multiplied by 10000. "1.2.3" goes 1→10000,
		/// 10002→100020000, 100020003→1000200030000. A part that is not a number counts as 0 but
		/// still shifts the total. The number of parts therefore changes the size, so "1.2" and
		/// "1.2.0" differ by a factor of 10000. A null version throws.
		/// </summary>
		public static long GetNumericVersion(string version)
		{
			string[] items = version.Split ('.');
			long value = 0;

			foreach (string item in items)
			{
				int v;

				if (int.TryParse (item, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
				{
					value += v;
				}

				value *= 10000;
			}

			return value;
		}

		private void WriteSettings()
		{
			string[] lines;

			{
				List<string> cache = new List<string> ();
				
				// The warn-mode line comes first, followed by the record lines in dictionary
				// order.
				cache.Add ("warn-mode:" + this.WarnMode.ToString ());

				foreach (SoftwareRecord record in this.records.Values)
				{
					cache.Add ("rec:" + record.ToString ());
				}

				lines = cache.ToArray ();
			}
			
			File.WriteAllLines (this.settingsPath, lines);
		}

		private void WriteMoreSettings()
		{
			string[] lines;

			{
				List<string> cache = new List<string> ();
				
				foreach (var pair in this.moreSettings)
				{
					cache.Add (pair.Key + '\t' + pair.Value);
				}
				
				lines = cache.ToArray ();
			}
			
			File.WriteAllLines (this.moreSettingsPath, lines);
		}

		private readonly Dictionary<string, SoftwareRecord> records;
		private readonly Dictionary<string, string> moreSettings;

		private readonly string settingsPath;
		private readonly string moreSettingsPath;
		private readonly string globalSettingsPath;

		/// <summary>
		/// Empty when no GUID could be saved to the global file.
		/// </summary>
		private Guid machineGuid;
	}
}
