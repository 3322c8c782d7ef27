/*
 * Lists six comparison kinds, from less-than through greater-than plus not, for matching versions.
 */
namespace Xamarin.Web.Installer
{
	public enum VersionMatcherOperation
	{
		LessThan,
		LessOrEqual,
		Equal,
		GreaterOrEqual,
		Greater,
		Not
	}
}
