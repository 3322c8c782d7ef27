/*
 * Holds a control object plus a title and subtitle for a user interaction step.
 */
namespace Xamarin.Web.Installer.Installer
{
	public class InteractionUI
	{
		public object Control { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
	}
}
