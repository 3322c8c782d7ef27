/*
 * Get returns the object made by the Implementation factory if one is set, or else a shared
 * instance whose Dispose does nothing.
 */
using System;

namespace Xamarin.Web.Installer
{
	public sealed class ThreadWrapper : IDisposable 
	{
		static readonly ThreadWrapper defaultImplementation = new ThreadWrapper();

		public static Func<IDisposable> Implementation { get; set; }

		void IDisposable.Dispose()
		{
		}

		public static IDisposable Get()
		{
			return Implementation != null ? Implementation.Invoke() : defaultImplementation;
		}
	}
}
