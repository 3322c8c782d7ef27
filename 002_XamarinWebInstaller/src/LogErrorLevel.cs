/*
 * Log levels numbered 0 for Debug up to 4 for Exception.
 */
namespace Xamarin.Web.Installer
{
	public enum LogErrorLevel
	{
		Debug,
		Info,
		Warning,
		Error,
		Exception
	}
}
