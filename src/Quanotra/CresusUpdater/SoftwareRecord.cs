using System;
using System.Globalization;

namespace Quanotra.CresusUpdater
{
	public class SoftwareRecord : IComparable<SoftwareRecord>
	{

		public SoftwareRecord()
		{
		}

		public string UrlName { get; set; }

		public string ProductName { get; set; }

		public string InstalledVersion { get; set; }

		public string AvailableVersion { get; set; }

		public DateTime LastNotificationDate { get; set; }
		
		public bool NotifyNewVersion { get; set; }
		
		public string ProductInstallID { get; set; }

		/// <summary>
		/// E.g. suffix "297" gives 2000 + 24 = 2024 and month 1 + 9 = 10, so 2024-10-01. A short or
		/// non-numeric id yields null.
		/// </summary>
		public DateTime? GetSerialInvalidSince()
		{
			// 3 chars starting at index 19 are the 'year+month' the serial became invalid
			// month count starts at 0 and is modulo 12
			// so year = 2000 + yy/12
			//    month = (1 + yy mod 12)
			//  e.g.: 0=2000-01, 1=2000-02...
			//  e.g.: 11=2000-12, 12=2001-01...
			
			try
			{
				var suffix = this.ProductInstallID.Substring(19, 3);
				var myear = int.Parse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture);

				var year = 2000 + (myear/12);
				var month = 1 + myear % 12;
				
				return new DateTime(year, month, 1);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns one second before the month of invalidity starts, e.g. 2024-09-30 23:59:59.
		/// </summary>
		public DateTime? GetSerialValidUntil()
		{
			var sinceTime = GetSerialInvalidSince();
			
			// date at last second of day before the serial becomes invalid
			return sinceTime.HasValue
				? (DateTime?) sinceTime.Value.AddSeconds(-1)
				: null;
		}

		public bool IsSerialWithinLimits()
		{
			// A missing or unparsable date counts as out of limits.
			var validUntil = GetSerialValidUntil();
			
			// should never be invalid, suppose not within limit and fix serial if needed
			if (!validUntil.HasValue) return false;
			
			var now = DateTime.Now;

			return validUntil.Value > now;
		}
		
		/// <summary>
		/// Format "url|installed|available|year.dayOfYear", read back by Parse; ProductName,
		/// NotifyNewVersion and the install id are not saved.
		/// </summary>
		public override string ToString()
		{
			return this.UrlName+"|"+this.InstalledVersion+"|"+this.AvailableVersion+"|"+DateToString(this.LastNotificationDate);
		}

		public static SoftwareRecord Parse(string text)
		{
			string[] tokens = text.Split('|');
			return new SoftwareRecord() {
				UrlName = tokens[0],
				InstalledVersion = tokens[1],
				AvailableVersion = tokens[2],
				LastNotificationDate = StringToDate(tokens[3])
			};
		}

		private static string DateToString(DateTime date)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", date.Year, date.DayOfYear);
		}

		/// <summary>
		/// "2024.32" gives 2024-02-01, day 1 being January 1st.
		/// </summary>
		private static DateTime StringToDate(string text)
		{
			string[] tokens = text.Split('.');
			int year = int.Parse(tokens[0], CultureInfo.InvariantCulture);
			int day = int.Parse(tokens[1], CultureInfo.InvariantCulture);
			return new DateTime(year, 1, 1) + new TimeSpan(day - 1, 0, 0, 0);
		}

		public int CompareTo(SoftwareRecord other)
		{
			return this.UrlName.CompareTo(other.UrlName);
		}
	}
}
