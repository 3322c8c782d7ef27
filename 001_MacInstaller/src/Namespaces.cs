/*
 * The installer namespaces that the pages import; they hold no types in this build.
 */
namespace Xamarin.Web.Installer.Telemetry
{
}

namespace Xamarin.Web.Installer.Workflow
{
}
