/*
 * Internal interface with no members, visible only inside this assembly.
 */
namespace Xamarin.Web.Installer
{
	interface IInstrumentationHandler
	{
	}
}
