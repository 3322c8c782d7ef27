/*
 * Lists the states an Xcode requirement can be in, including an unaccepted license.
 */
namespace Xamarin.Web.Installer
{
	public enum XcodeRequirementStatus
	{
		NotRequired,
		IsRequired,
		IsNotInstalled,
		InstalledCorrectVersion,
		RequiredMetWithLicenseNotAccepted
	}
}
