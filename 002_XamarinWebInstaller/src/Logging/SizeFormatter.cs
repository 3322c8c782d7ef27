//
// Splits a byte count into a value and a binary unit (bytes, KB, MB, GB, TB) for display.
//
using System;

namespace Xamarin.Web.Installer.Logging
{
	public static class SizeFormatter
	{
		static readonly string[] units = { "bytes", "KB", "MB", "GB", "TB" };

		public static void FormatBytes (ulong bytes, out decimal value, out string unit)
		{
			value = bytes;
			int i = 0;
			for (; value >= 1024 && i < units.Length - 1; i++)
				value /= 1024;
			unit = units [i];
		}
	}
}
