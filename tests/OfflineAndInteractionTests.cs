// Offline mode and the interactions page, with the program run as a process (WizardTests.RunProgram):
// OfflineMode on and OfflineStorePath at a store that stubs/server/start builds, with no server running.
using System;
using System.IO;
using Xunit;

public class OfflineAndInteractionTests
{
	static (string screen, int exitCode, string home) RunOffline (string commands)
	{
		var (screen, exitCode, home, _) = WizardTests.RunProgram (commands, storeUrl => $@"
	<add key=""AndroidRepositoryUrl"" value=""{storeUrl}android-repository.xml"" />
	<add key=""OfflineMode"" value=""true"" />
	<add key=""OfflineStorePath"" value=""{new Uri (storeUrl).LocalPath.TrimEnd ('/')}"" />");
		return (screen, exitCode, home);
	}

	[Fact]
	public void OfflineMode_ReadsTheManifestFromTheStore ()
	{
		var (screen, exitCode, _) = RunOffline (WizardTests.ToProductSelection + "quit\n");
		Assert.Equal (0, exitCode);
		Assert.Contains ("[x] iOS + Xamarin.Forms", screen);
		Assert.DoesNotContain ("Resources not found in off-line mode", screen);
	}

	[Fact]
	public void Interactions_TheChosenAndroidSdkLocationIsInstalledInto ()
	{
		// The Android platform not installed yet (other tests may have installed it into the shared folders).
		ItemInstallTests.Remove ("/Developer/MonoAndroid", "/Library/Frameworks/Xamarin.Android.framework");
		var (screen, exitCode, home) = RunOffline (WizardTests.ToInstallation + @"wait Installation successful
quit
");
		Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
		Assert.Contains ("Size to download:", screen);
		Assert.True (File.Exists (Path.Combine (home, "Library", "Android", "sdk", "platform-tools", "source.properties")), screen);
	}

	[Fact]
	public void Interactions_ANewFolderIsTakenAndAFolderOfOtherFilesIsNot ()
	{
		ItemInstallTests.Remove ("/Developer/MonoAndroid", "/Library/Frameworks/Xamarin.Android.framework");
		string dir = Path.Combine (Path.GetTempPath (), "sdk-choice-" + Guid.NewGuid ().ToString ("N"));
		string others = Path.Combine (dir, "documents"), newSdk = Path.Combine (dir, "new-sdk");
		Directory.CreateDirectory (others);
		File.WriteAllText (Path.Combine (others, "notes.txt"), "not an SDK");
		try {
			// The sheet's Change... opens the folder panel; the second choice does not exist yet.
			var (screen, exitCode, home) = RunOffline (WizardTests.ToInstallation.Replace ("wait Change\n", $@"wait Change
click Change...
set path {others}
click Open
click Change...
set path {newSdk}
click Open
") + "wait Installation successful\nquit\n");
			Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
			Assert.True (File.Exists (Path.Combine (newSdk, "platform-tools", "source.properties")));
			Assert.Equal (new [] { Path.Combine (others, "notes.txt") }, Directory.GetFileSystemEntries (others));
			Assert.False (Directory.Exists (Path.Combine (home, "Library", "Android", "sdk")));
		} finally {
			Directory.Delete (dir, true);
		}
	}
}
