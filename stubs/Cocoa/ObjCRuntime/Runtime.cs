// Stand-in of the macOS ObjCRuntime namespace (plain replacement): the project's files import it but call nothing in it.
namespace ObjCRuntime
{
	public static class Runtime
	{
	}
}
