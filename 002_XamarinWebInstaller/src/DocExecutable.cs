/*
 * Holds a program path and the argument list to run it with.
 */
using System.Collections.Generic;
using System.IO;

namespace Xamarin.Web.Installer
{
	public sealed class DocExecutable
	{
		public string Path { get; set; }

		public List<string> Arguments { get; set; }
	}
}
