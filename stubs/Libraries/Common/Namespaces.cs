// Stand-in of outside library namespaces that the code imports but whose members it does not call.
namespace Xamarin.Utilities
{
}

namespace Xamarin.Installer.Common.Resources.OperatingSystems.MacOS
{
}

namespace Xamarin.Installer.PlatformTools
{
}
