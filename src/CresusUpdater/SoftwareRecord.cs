/*
 * Holds one product's update state and turns it into a pipe-separated line for the settings file
 * and back. ToString and Parse round-trip only UrlName, both versions and the notification date,
 * so ProductName, NotifyNewVersion and ProductInstallID are lost on reload. The install ID also
 * carries a serial number that counts months, which the three serial methods turn into an expiry
 * check. Records sort by UrlName.
 */
using System;


namespace CresusUpdater
{
	public class SoftwareRecord: IComparable<SoftwareRecord>
	{
		public SoftwareRecord()
		{
		}
		
		public string UrlName
		{
			get;
			set;
		}

		public string ProductName
		{
			get;
			set;
		}

		public string InstalledVersion
		{
			get;
			set;
		}

		public string AvailableVersion
		{
			get;
			set;
		}

		public DateTime LastNotificationDate
		{
			get;
			set;
		}

		public bool NotifyNewVersion
		{
			get;
			set;
		}

		public string ProductInstallID
		{
			get;
			set;
		}

		/// <summary>
		/// Reads the three characters at index 19 of ProductInstallID as a count of months from
		/// January 2000. For example, "031" gives 31, so the year is 2000 + 31/12 = 2002 and the
		/// month is 1 + 31%12 = 8, and the result is the first day of that month. A null or short
		/// ID, non-digits, or an impossible date throws, and the catch turns that into null.
		/// </summary>
		public DateTime? GetSerialInvalidSince()
		{
			try
			{
				string serial = this.ProductInstallID.Substring(19, 3);
				int    serialNb = int.Parse(serial, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);

				int    year  = 2000 + serialNb / 12;
				int    month = 1 + serialNb % 12;

				return new DateTime (year, month, 1);
			}
			catch
			{
				return null;
			}
		}

		public DateTime? GetSerialValidUntil()
		{
			DateTime? invalid = this.GetSerialInvalidSince ();

			if (invalid.HasValue)
			{
				// Subtracting one second gives the last second of the month before the month the
				// serial becomes invalid.
				return invalid.Value.AddSeconds (-1);
			}

			return null;
		}

		public bool IsSerialWithinLimits()
		{
			DateTime? until = this.GetSerialValidUntil ();

			// An ID with no readable serial counts as outside its limits.
			if (until.HasValue == false)
			{
				return false;
			}

			DateTime now = DateTime.Now;

			if (until.Value > now)
			{
				return true;
			}

			return false;
		}

		public override string ToString()
		{
			// The date is written as year.dayOfYear, so its time of day is lost.
			return this.UrlName + "|" + this.InstalledVersion + "|" + this.AvailableVersion + "|" + SoftwareRecord.DateToString (this.LastNotificationDate);
		}
		
		public static SoftwareRecord Parse(string text)
		{
			// The text needs at least four '|' fields, or the indexing throws. Any extra fields
			// are ignored.
			string[] items = text.Split ('|');
			
			return new SoftwareRecord
			{
				UrlName				= items[0],
				InstalledVersion	= items[1],
				AvailableVersion	= items[2],
				LastNotificationDate= SoftwareRecord.StringToDate (items[3])
			};
		}
		
		private static string DateToString(DateTime date)
		{
			// The 32nd day of year Y is written as "Y.32".
			return string.Format (System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", date.Year, date.DayOfYear);
		}
		
		private static DateTime StringToDate(string text)
		{
			string[] parts = text.Split ('.');
			
			int year = int.Parse (parts[0], System.Globalization.CultureInfo.InvariantCulture);
			int days = int.Parse (parts[1], System.Globalization.CultureInfo.InvariantCulture);

			// Day n is added to January 1 as n-1 days, so "Y.32" becomes February 1. A day number
			// past the year's end rolls into the next year.
			return new DateTime (year, 1, 1) + new TimeSpan (days-1, 0, 0, 0);
		}

		#region IComparable<SoftwareRecord> Members

		public int CompareTo (SoftwareRecord other)
		{
			// Uses a culture-sensitive string comparison on UrlName. A null other throws.
			return this.UrlName.CompareTo (other.UrlName);
		}

		#endregion
	}
}
