// Small working replacement of an outside library: the JDK properties switch the JDK item sets.
namespace Xamarin.Installer.Common.Items
{
	public static class JdkProperties
	{
		// When true, a JDK's properties are read only after the JDK folder has been checked.
		public static bool ValidateBeforeQuery { get; set; }
	}
}
