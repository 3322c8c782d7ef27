/*
 * Decides whether first-run content must be installed by reading an updateinfo file that sits
 * beside index.html in the content folder and comparing its version with the offered one. Only a
 * completed comparison can return false. A missing folder or file, empty or short content, or an
 * unparsable version falls through to true.
 */
using System;
using System.IO;
using System.Net.Http;

using Xamarin.Components.Ide.Web;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public class FirstRunContentSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName => "frc";
		public override string ShortServerName => "Xamarin";

		#region Detection
		public override bool NeedsUpdate()
		{
			NeedsInstall = true;

			var basePath = Utilities.FirstRunContentLocation;
			if (!string.IsNullOrEmpty(basePath) && Directory.Exists(basePath))
			{
				var filePath = Path.Combine(basePath, "index.html");
				if (File.Exists(filePath))
				{
					filePath = Path.Combine(basePath, "updateinfo");
					if (File.Exists(filePath))
					{
						var updateinfoContents = File.ReadAllText(filePath);
						if (!string.IsNullOrEmpty(updateinfoContents))
						{
							// content is the form: "version build_date"
							var parts = updateinfoContents.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
							// The first space-separated token is the one parsed, e.g. "42 2020-09-13"
							// yields "42", which is fixed up to "42.0".
							if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[0]))
							{
								updateinfoContents = GetVersionWithFixup(parts[0].Trim());
								if (updateinfoContents != null)
								{
									Version installedV;
									if (!Version.TryParse(updateinfoContents, out installedV))
									{
										Log.Info("Failed to parse installed Training Material version, will reinstall");
									}
									else
									{
										// find required version
										updateinfoContents = GetVersionWithFixup(Info.Version as string);
										if (updateinfoContents != null)
										{
											Version requiredV;
											if (!Version.TryParse(updateinfoContents, out requiredV))
											{
												Log.Info("Failed to parse available Training Material version, will reinstall");
											}
											else
											{
												// A strict comparison, so equal versions need no
												// install.
												NeedsInstall = requiredV > installedV;
												return NeedsInstall;
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Version.TryParse needs at least major.minor, so "7" becomes "7.0". Null or empty input
		/// gives null, which the caller treats as needing an install.
		/// </summary>
		private string GetVersionWithFixup(string ver)
		{
			if (string.IsNullOrEmpty(ver))
				return null;

			if (ver.IndexOf('.') < 0)
				return ver + ".0";

			return ver;
		}
		#endregion
	}
}
