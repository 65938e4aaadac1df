namespace Meltelix.Core.Infrastructure
{
	public static class TimeZoneUtility
	{
		/// <summary>
		/// The system zone with that id; an id the system doesn't know becomes a zone of the given offset in minutes.
		/// </summary>
		public static TimeZoneInfo GetTimeZoneInfo(string timeZoneId, int timeZoneOffset)
		{
			try
			{
				return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
			}
			catch (TimeZoneNotFoundException)
			{
				return TimeZoneInfo.CreateCustomTimeZone(timeZoneId, TimeSpan.FromMinutes(timeZoneOffset), timeZoneId, timeZoneId);
			}
		}
	}
}
