/*
 * One-method factory contract; each Create call returns a UtilitiesConfiguration.
 */
namespace Xamarin.Web.Installer
{
	public interface IUtilitiesConfigurationProvider
	{
		UtilitiesConfiguration Create ();
	}
}
