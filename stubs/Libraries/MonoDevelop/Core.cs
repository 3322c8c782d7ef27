// Replacement of the outside IDE core library (small working stand-in): the web service set-up and the Xcode finder as this namespace offers them.
using System.Net;
using System.Threading;

namespace MonoDevelop.Core
{
	/// <summary>
	/// The Xcode finder of Advocate.Xcode, reachable from this namespace.
	/// </summary>
	public class XcodeFinder : Advocate.Xcode.XcodeFinder
	{
		public XcodeFinder (CancellationToken token) : base (token)
		{
		}
	}
}

namespace MonoDevelop.Core.Web
{
	public static class WebService
	{
		/// <summary>
		/// Makes web requests use the system proxy settings (the http_proxy/https_proxy variables here).
		/// </summary>
		public static void Initialize ()
		{
			WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy ();
		}
	}
}
