//
// The build configuration namespace that Utilities imports; it holds no types in this build.
//
namespace Xamarin.Web.Installer.BuildConfiguration
{
}
