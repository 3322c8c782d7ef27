// Stand-in of the macOS runtime's native library set-up: on Linux, gettext (Mono.Unix.Catalog's
// "intl") lives in the C library, so that name is loaded from there.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace ObjCRuntime
{
	static class NativeLibraries
	{
		[ModuleInitializer]
		internal static void Register ()
		{
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
				name == "intl" && OperatingSystem.IsLinux () ? NativeLibrary.Load ("libc.so.6") : IntPtr.Zero;
		}
	}
}
