namespace Ems2Nov
{
    using System;

	public class GpsTime
	{
		// compute absolute Gpstime with the leap seconds
		public static int GpsWeek(DateTime tTime, int nLeap)
		{
			//from UTC to GPS time the leap seconds have to be added
			tTime = tTime.AddSeconds(nLeap);
			DateTime tTimeOrigin = new System.DateTime(1980, 1, 6, 0, 0, 0);
			TimeSpan tElapsed;

			//compute elapsed time and divide it by
			//seconds in a week (7*24*3600)
			tElapsed = tTime - tTimeOrigin;
			// The result is the number of completed weeks; dates before the epoch give a negative
			// week.
			return (int)Math.Floor(tElapsed.TotalDays / 7);
		}
		// compute absolute Gpstime with the leap seconds
		public static int GpsSecond(DateTime tTime, int nLeap)
		{
			//from UTC to GPS time the leap seconds have to be added
			tTime = tTime.AddSeconds(nLeap);
			DateTime tTimeOrigin = new System.DateTime(1980, 1, 6, 0, 0, 0);
			TimeSpan tElapsed;
			TimeSpan tStep;

			//compute elapsed time and divide it by
			//seconds in a week (7*24*3600)
			tElapsed = tTime - tTimeOrigin;
			int nWeek = (int)Math.Floor(tElapsed.TotalDays / 7);
			//compute elapsed seconds
			tStep = new TimeSpan(7 * (nWeek), 0, 0, 0);
			tElapsed -= tStep;
			return (int)Math.Round(tElapsed.TotalSeconds);
		}

	}
}
