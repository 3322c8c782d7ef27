/*
 * Two notification kinds: Status is 0 and Progress is 1.
 */
namespace Xamarin.Web.Installer
{
	public enum NotificationKind
	{
		Status,
		Progress
	}
}
