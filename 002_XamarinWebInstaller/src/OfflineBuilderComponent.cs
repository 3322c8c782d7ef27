/*
 * Plain data record for one offline-build component: its source URL, target file, size and a
 * completion flag.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class OfflineBuilderComponent
	{
		public string Name { get; set; }
		public UInt64 Size { get; set; }
		public Boolean Done { get; set; }
		public String Url { get; set; }
		public String TargetFileName { get; set; }		
	}
}
