/*
 * Selection states a user can give an item; Unknown is the zero default.
 */
namespace Xamarin.Web.Installer.Installer
{
	public enum UserSelectionState
	{
		Unknown,
		Default,
		None,
		Selected,
		Unselected,
		Deselected,
		Ignored,
		NeedsInstall
	}
}
