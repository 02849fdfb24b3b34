/*
 * Gathers ".history" XML files from the local app-data History folder, compacts them, and uploads
 * them as one telemetry payload; it also sends an inventory of installed products on its own.
 * Collect reads each file once and caches its cleaned text together with its path. UploadData
 * joins the cached texts and sends them. On success it deletes exactly those files, and on failure
 * it prunes files older than 90 days. In both cases it then releases a static semaphore that
 * starts at zero, so WaitForUpload blocks until an UploadData call has finished.
 */
using Quanotra.Partout.Telemetry.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Quanotra.CresusUpdater
{
	public class TelemetryCollector
	{
		public TelemetryCollector()
		{
			this.infos = new List<HistoryInfo> ();
		}

		public static void WaitForUpload()
		{
			// Each call consumes one release made by UploadData; with no upload it waits
			// indefinitely.
			TelemetryCollector.semaphore.WaitOne ();
		}

		public void Collect()
		{
			//	Collecte les données de télémétrie dans les fichiers ".history" du profil.
			//	C'est possible de faire ça longtemps à l'avance, car ce sont des données
			//	déjà enregistrées dans le passé.

			try
			{
				var folder = Path.Combine (Folders.GetLocalAppData (), "History");
				var files = Directory.GetFiles (folder, "*.history");
				foreach (var file in files)
				{
					this.TryCollectHistory (file);
				}
			}
			catch (System.Exception e)
			{
				Trace.WriteLine (e.Message);
			}
		}

		public void UploadData(string machineId)
		{
			//	Transmet les données collectées paer la méthode publique "Collect".
			//	En cas de succès, les fichiers ".history" servant de source de données
			//	sont effacés.

			var payload = this.GetPayload ();
			// The user ID is the machine GUID, the first '/'-separated field of the fingerprint.
			var userId = machineId.Split ('/')[0];

			if (payload.Length > 0)
			{
				if (TelemetryClient.SendTelemetry (userId, "updater", payload))
				{
					this.DeleteHistory ();
				}
				else
				{
					this.DeleteOldHistory ();
				}
			}

			// The release happens even when the payload was empty or sending failed. Since the
			// maximum count is 100, more than 100 releases without matching waits throw
			// SemaphoreFullException.
			TelemetryCollector.semaphore.Release ();
		}

		public static void CollectSoftwares(IEnumerable<SoftwareUpdate> updates, string machineId)
		{
			//	Collecte les versions des produits installés et les transmet au serveur.

			var buffer = new StringBuilder ();

			var fields   = machineId.Split ('/');
			var userId   = fields[0];
			// Field 1 is machine:user and field 2 is major.minor.build:cpus, so the os attribute
			// becomes major.minor.build:cpus:uiCulture:culture.
			var machine  = TelemetryCollector.SanitizeField (fields[1]);
			var osInfo   = TelemetryCollector.SanitizeField (string.Format ("{0}:{1}:{2}", fields[2], CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name));

			buffer.AppendFormat ("<InstalledProducts machine=\"{0}\" os=\"{1}\" scr=\"{2}\">", machine, osInfo, TelemetryCollector.GetScreenInfo ());

			foreach (var update in updates)
			{
				// Each update needs a SoftwareRecord and a VersionChecker, that is, it must come
				// from the public constructor and a known product.
				string product = TelemetryCollector.SanitizeField (update.SoftwareRecord.UrlName.ToLower ());
				string version = TelemetryCollector.SanitizeField (update.VersionChecker.CurrentVersion);
				// SanitizeField keeps no quotes or angle brackets, so the values cannot break the
				// attributes they are placed in.
				string license = TelemetryCollector.SanitizeField (update.GetInstallID ());

				buffer.AppendFormat ("<Product type=\"{0}\" ver=\"{1}\" lic=\"{2}\"/>", product, version, license);
			}

			buffer.Append ("</InstalledProducts>");

			var payload = buffer.ToString ();

			TelemetryClient.SendTelemetry (userId, "updater", payload);
		}

		private string GetPayload()
		{
			StringBuilder buffer = new StringBuilder ();

			lock (this.infos)
			{
				foreach (var info in this.infos)
				{
					// The pieces are joined with no separator, because each one is a complete
					// FileDescription element.
					buffer.Append (info.Data);
				}
			}

			return buffer.ToString ();
		}

		private void DeleteHistory()
		{
			lock (this.infos)
			{
				foreach (var info in this.infos)
				{
					try
					{
						File.Delete (info.Path);
					}
					catch (System.Exception e)
					{
						Trace.WriteLine (e.Message);
					}
				}

				// Clearing the list keeps the next payload from sending the deleted files again.
				this.infos.Clear ();
			}
		}

		private void DeleteOldHistory()
		{
			//	Supprime les historiques qui datent de plus de 90 jours.

			try
			{
				var folder = Path.Combine (Folders.GetLocalAppData (), "History");
				var files = Directory.GetFiles (folder, "*.history");
				var now = System.DateTime.UtcNow;

				foreach (var file in files)
				{
					// Age is measured from the file's creation time, not from its last write.
					if ((now - File.GetCreationTimeUtc (file)).TotalDays > 90)
					{
						File.Delete (file);
					}
				}
			}
			catch (System.Exception e)
			{
				Trace.WriteLine (e.Message);
			}
		}

		private void TryCollectHistory(string path)
		{
			string data = TelemetryCollector.ReadData (path);

			if ((!string.IsNullOrEmpty (data)) &&
				(this.infos.FindIndex (x => x.Path == path) < 0))
			{
				lock (this.infos)
				{
					this.infos.Add (new HistoryInfo (path, data));
				}
			}
		}

		private static string ReadData(string path)
		{
			try
			{
				string text = File.ReadAllText (path, Encoding.UTF8);
				// Whitespace is compacted first, so that RemoveXmlHeader's EndsWith test is not
				// defeated by trailing spaces or newlines. A null result means the file lacks the
				// expected root element and is not collected.
				return TelemetryCollector.RemoveFileName (TelemetryCollector.RemoveXmlHeader (TelemetryCollector.SanitizeData (text)));
			}
			catch (System.Exception e)
			{
				Trace.WriteLine (e.Message);
				return null;
			}
		}

		private static string RemoveXmlHeader(string xml)
		{
			// Everything before the root element, such as an XML declaration, is cut off.
			int pos = xml.IndexOf ("<FileDescription ver");

			if (pos < 0)
			{
				return null;
			}
			if (!xml.EndsWith ("</FileDescription>"))
			{
				return null;
			}

			return xml.Substring (pos);
		}

		private static string RemoveFileName(string xml)
		{
			if (xml == null)
			{
				return xml;
			}

			while (true)
			{
				string begin = "<File name=";
				int pos = xml.IndexOf (begin);

				if (pos < 0)
				{
					return xml;
				}

				string pre = xml.Substring (0, pos);
				// Searching starts one character past the opening quote, so this finds the closing
				// quote. For example, <File name="a.txt" size="3"> becomes <File size="3">; the
				// loop repeats until no file name remains.
				string post = xml.Substring (xml.IndexOf ('\"', pos + begin.Length + 1) + 1);

				xml = pre + "<File" + post;
			}
		}

		private static string SanitizeData(string data)
		{
			//	Compacte les données, en même temps que les sépare avec un marqueur de séparation.
			//	En format texte il peut être multi-caractères, ici on utilise un espace.
			//	En format XML il n'y a pas d'ambiguité possible, on peut se passer du séparateur.

			var buffer = new StringBuilder ();
			// space starts true, so leading whitespace is dropped; quote tracks whether the scan
			// is inside a double-quoted value.
			bool space = true;
			bool quote = false;

			for (int i = 0; i < data.Length; i++)
			{
				char c = data[i];

				if (char.IsWhiteSpace (c))
				{
					if (!space)
					{
						buffer.Append (' ');
						space = true;
					}

					continue;
				}

				space = false;

				if (c == '"')
				{
					quote = !quote;
				}

				// Outside quotes, a separator drops the space before it, and setting space makes
				// following whitespace be skipped. For example, <a  x = "b c" > becomes <a x="b
				// c">. Inside quotes whitespace runs still shrink to one space.
				if ((!quote) && ((c == ',') ||
							     (c == '/') ||
							     (c == ';') ||
							     (c == '<') ||
							     (c == '=') ||
							     (c == '>')))
				{
					space = true;
				}

				if (space && buffer.Length > 0 && buffer[buffer.Length-1] == ' ')
				{
					buffer.Length -= 1;
				}

				buffer.Append (c);
			}

			if (buffer.Length > 0 && buffer[buffer.Length-1] == ' ')
			{
				buffer.Length -= 1;
			}

			return buffer.ToString ();
		}

		private static string SanitizeField(string field)
		{
			if (field == null)
			{
				return "";
			}

			var buffer = new StringBuilder ();

			foreach (var c in field)
			{
				if (char.IsLetterOrDigit (c) ||
					(c == '-') ||
					(c == '.') ||
					(c == '*') ||
					(c == ':') ||
					(c == '/'))
				{
					buffer.Append (c);
				}
			}

			return buffer.ToString ();
		}

		private static string GetScreenInfo()
		{
			//	Exemple: 1920x1080;1280x1024
			//	(le ";" est stocké tel quel; il est compatible XML.)

			var buffer = new StringBuilder ();

			foreach (var screen in Screen.AllScreens)
			{
				if (buffer.Length > 0)
				{
					buffer.Append (";");
				}

				buffer.AppendFormat ("{0}x{1}", screen.Bounds.Width, screen.Bounds.Height);
			}

			return buffer.ToString ();
		}

		/// <summary>
		/// The initial count is zero, so no wait succeeds before the first release.
		/// </summary>
		private static readonly Semaphore semaphore = new Semaphore (0, 100);

		/// <summary>
		/// Holds the file path together with its processed text, so a successful upload deletes
		/// exactly the files that were sent.
		/// </summary>
		private class HistoryInfo
		{
			public HistoryInfo(string path, string data)
			{
				this.path = path;
				this.data = data;
			}

			public string Path
			{
				get
				{
					return this.path;
				}
			}

			public string Data
			{
				get
				{
					return this.data;
				}
			}

			private readonly string path;
			private readonly string data;
		}

		private readonly List<HistoryInfo> infos;
	}
}
