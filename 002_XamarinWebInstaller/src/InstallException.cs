/*
 * Exception thrown for installer failures that stop setup, carrying a flag that marks user
 * cancellation.
 */
using System;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	[Serializable]
	public class InstallException : Exception
	{
		public bool UserCanceledOperation { get; set; }

		public InstallException (string msg) : base (msg)
		{
		}

		public InstallException (string msg, Exception innerException) : base (msg, innerException)
		{
		}
	}
}
