/*
 * Contract for a pending user interaction; Owner ties it to one software item.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public interface IUserInteractionState
	{
		event EventHandler BusyStart;
		event EventHandler BusyStop;

		ISoftwareItem Owner { get; }
		bool IsCompleted ();
		bool IsVisible ();
	}
}
