/*
 * Causes of an installation failure; None is zero and Unknown is one.
 */
namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationFailureCause
	{
		None,
		Unknown,
		Other,
		Download,
		NetworkConnectionOrSever,
		NoNetworkOnStartup,
		NoMatch
	}
}
