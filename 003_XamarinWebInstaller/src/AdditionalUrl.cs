/*
 * Plain data holder for an extra download URL, with its identifier, description, address, a quiet
 * flag and a dictionary of string data.
 */
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public class AdditionalUrl
	{
		public AdditionalUrl ()
		{
		}

		public string Id { get; set; }
		public string Description { get; set; }
		public string Url { get; set; }
		public bool Quiet { get; set; }
		public Dictionary<string, string> Data { get; set; }
	}
}
