/*
 * Packs a DateTime into the 16-bit MS-DOS date and time words.
 */
using System;

namespace Mivolix.IO
{
	internal static class DateTimeFormatter
	{
		public static ushort GetMsDosDate(DateTime dateTime)
		{
			ushort date = (ushort)dateTime.Day;
			date |= (ushort)(dateTime.Month << 5);
			date |= (ushort)((dateTime.Year - 1980) << 9);
			return date;
		}
		
		public static ushort GetMsDosTime(DateTime dateTime)
		{
			// Seconds are stored halved, so 37 seconds becomes 18 and reads back as 36.
			ushort time = (ushort)((dateTime.Second / 2) & 31);
			time |= (ushort)(dateTime.Minute << 5);
			time |= (ushort)(dateTime.Hour << 11);
			return time;
		}
	}
}
