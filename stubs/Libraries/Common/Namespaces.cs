// Stand-in of outside library namespaces that the code imports but whose members it does not call.
namespace Xamarin.Utilities
{
	static class NamespaceMarker { }
}

namespace Xamarin.Installer.Common.Resources.OperatingSystems.MacOS
{
	static class NamespaceMarker { }
}

namespace Xamarin.Installer.PlatformTools
{
	static class NamespaceMarker { }
}

namespace Microsoft.VisualStudio.Mac.Shared.UserData
{
	static class NamespaceMarker { }
}
