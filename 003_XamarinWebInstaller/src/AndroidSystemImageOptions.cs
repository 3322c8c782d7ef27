/*
 * Holds Android system image download choices: flags for taking all ABIs or all tags, plus
 * explicit lists of tags and ABIs.
 */
using System.Collections.Generic;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	public class AndroidSystemImageOptions
	{
		public AndroidSystemImageOptions ()
		{
		}

		public bool DownloadAllABIs { get; set; }
		public bool DownloadAllTags { get; set; }
		public IList<string> Tags { get; set; }
		public IList<AndroidSystemImageAbi>	ABIs { get; set; }
	}
}
