/*
 * Holds descriptive facts about the host operating system; the setters are protected, so only
 * subclasses can fill them in.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class OperatingSystemInfo
	{
		public bool Is64Bit { get; protected set; }

		public string Name { get; protected set; }

		public string Flavor { get; protected set; }

		public Version Version { get; protected set; }

		public string FullVersionString { get; protected set; }

		public override string ToString ()
		{
			// An empty or null Name falls back to object.ToString, which prints the type name.
			if (String.IsNullOrEmpty (Name))
				return base.ToString ();
			return String.Format (
				"{0} v{1} ({2}; {3}), {4}-bit", Name, Version, Flavor, FullVersionString, Is64Bit ? "64" : "32");
		}
	}
}
