/*
 * Chooses which Android system images to fetch: one flag per axis asks for every ABI or every tag,
 * and otherwise the matching list names the ABIs or tags wanted.
 */
using System.Collections.Generic;

using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Every member is a settable property with no defaults, so the lists stay null until a caller
	/// fills them.
	/// </summary>
	public class AndroidSystemImageOptions
	{
		/// <summary>
		/// Should we download all ABIs (x86, ARM, etc) for this tag?
		/// </summary>
		public bool DownloadAllABIs { get; set; }
		/// <summary>
		/// Should we download all Tags for this ABI?
		/// </summary>
		public bool DownloadAllTags { get; set; }
		/// <summary>
		/// The list of Tags that should be downloaded. Only used if <see cref="DownloadAllTags"/> is false
		/// </summary>
		public IList<string> Tags { get; set; }
		/// <summary>
		/// The list of ABIs that should be downloaded. Only used if <see cref="DownloadAllABIs"/> is false
		/// </summary>
		public IList<AndroidSystemImageAbi> ABIs { get; set; }
	}
}
