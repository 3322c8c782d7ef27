//
// The build configuration and Xml namespaces that the files import; they hold no types in this build.
//
namespace Xamarin.Web.Installer.BuildConfiguration
{
}

namespace Xamarin.Web.Installer.Xml
{
}
