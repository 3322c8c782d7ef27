/*
 * The wizard's page kinds. Unknown is "no page": a page that answers it for its successor or
 * predecessor lets the main window controller walk its page list instead.
 */
namespace MacInstaller
{
	public enum WizardPages
	{
		Unknown,
		Introduction,
		Detection,
		PrerequisitesNoXCode,
		XcodePath,
		ProductSelection,
		Interactions,
		Installation,
		InstallationFailure,
		Summary,
		ErrorPage,
	}
}
