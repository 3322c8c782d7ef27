/*
 * Describes one extra link by id, text and address, with a quiet flag and free key/value data.
 */
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public class AdditionalUrl
	{
		public string Id { get; set; }
		public string Description { get; set; }
		public string Url { get; set; }
		public bool Quiet { get; set; }
		public Dictionary<string, string> Data { get; set; }
	}
}
