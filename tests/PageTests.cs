// The wizard's side pages as a user reaches them: the program runs as a process through
// WizardTests.RunProgram, with the store reachable or not.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class PageTests
{
	// Nothing listens there, so the manifest and the Android repository cannot be had.
	const string Unreachable = "http://127.0.0.1:9/";

	static (string screen, int exitCode, string opened) RunProgram (string commands, bool reachable)
	{
		var (screen, exitCode, _, opened) = WizardTests.RunProgram (commands, reachable ? null : _ => WizardTests.OnlineSettings (Unreachable), buildStore: reachable);
		return (screen, exitCode, opened);
	}

	// A last `wait` for text that never shows: only a program that ended on the click before it
	// exits with 0 (a failed wait exits with 1).
	const string EndedByClick = "wait text that never shows on the screen\n";

	[Fact]
	public void ErrorPage_ShowsTheFailure_OpensTheLog_AndQuitEndsTheProgram ()
	{
		var (screen, exitCode, opened) = RunProgram (@"wait Initial task interrupted by exception
click Open Installation Log
click Quit
" + EndedByClick, reachable: false);
		Assert.Equal (0, exitCode);
		Assert.Contains ("Something went wrong…", screen);
		Assert.Contains ("Could not connect to the server.", screen);
		Assert.Contains ("Exception type: Xamarin.Web.Installer.DownloadException", screen);
		Assert.Contains ("[ Open Installation Log ]", screen);
		Assert.Matches (@"-a Console\.app .*/Library/Logs/VisualStudioInstaller/InstallLog\.\d+\.txt", opened);
	}

	[Fact]
	public void ManualInstructions_OpenTheInstructionsWindow ()
	{
		// The buttons show once the failed download is posted, before the error page takes over;
		// the second click comes right after Done, so the window shows twice.
		var (screen, exitCode, opened) = RunProgram (@"wait Manual Instructions
click Manual Instructions
click Done
click Manual Instructions
wait Manual Installation Instructions
click Open Log
click Done
wait Initial task interrupted by exception
quit
", reachable: false);
		Assert.Equal (0, exitCode);
		// Each click brings the window up again.
		Assert.Equal (2, Regex.Matches (screen, @"> click Manual Instructions\n-+\n== Visual Studio for Mac - Manual Installation Instructions ==\n").Count);
		Assert.Contains ("Please follow the steps outlined below in order to install the missing software.", screen);
		// The web view's text: the Android SDK could not be detected, so the page says no steps can be made.
		Assert.Contains ("manual installation instructions cannot be generated at this point", screen);
		Assert.Contains ("-a Console.app", opened);
	}

	[Fact]
	public void NoXcodePage_GetXcodeOpensTheXcodeLink ()
	{
		Assert.False (Directory.Exists ("/Applications/Xcode.app"), "the page shows only without Xcode");
		var (screen, exitCode, _) = RunProgram (@"wait Thank you for downloading
click Continue
wait Some features require Xcode
click Get Xcode
wait What would you like to install?
quit
", reachable: true);
		Assert.Equal (0, exitCode);
		Assert.Contains ("[ Get Xcode ]", screen);
		Assert.Contains ("Features like iOS apps and version control require Xcode developer software from Apple®.", screen);
		Assert.Contains ("opened: macappstore://itunes.apple.com/us/app/xcode/id497799835", screen);
	}

	[Fact]
	public void ProductDetails_ShowWhatTheirModelFillsIn ()
	{
		var (screen, exitCode, _) = RunProgram (WizardTests.ToProductSelection + @"click .NET Core + ASP.NET Core
quit
", reachable: true);
		Assert.Equal (0, exitCode);
		// The IDE, selected first: description, additional info and license note.
		Assert.Contains ("Visual Studio for Mac is a full featured IDE, natively designed", screen);
		Assert.Contains ("Includes game development with Unity and deployment", screen);
		Assert.Contains ("3rd Party Notices", screen);
		// .NET Core's row can be clicked only while it still needs installing (the folders are shared).
		if (!screen.Contains ("click: \".NET Core + ASP.NET Core\" is disabled")) {
			Assert.Contains (".NET Core is a high-performance, cross-platform .NET implementation", screen);
			Assert.Contains (".NET Core 2 requires macOS 10.12 (Sierra) or later", screen);
		}
	}

	// The IDE's disk image, which every installation downloads and installs first.
	const string IdeImage = "ide-8.10.1.2.dmg";

	static void UninstallIdeAndAndroid () => ItemInstallTests.Remove ("/Applications/Visual Studio.app", "/Developer/MonoAndroid", "/Library/Frameworks/Xamarin.Android.framework");

	[Fact]
	public void InstallationRetry_DownloadsWhatFailedAndFinishesTheInstallation ()
	{
		UninstallIdeAndAndroid ();
		var (screen, exitCode, _, _) = WizardTests.RunProgram (WizardTests.ToInstallation + @"wait Could not download IDE
click Details…
wait The file doesn't exist.
click Back
wait Could not download IDE
",
			changeStore: store => File.Move (Path.Combine (store, IdeImage), Path.Combine (store, "..", IdeImage)),
			then: ("Could not download IDE", store => File.Move (Path.Combine (store, "..", IdeImage), Path.Combine (store, IdeImage)), @"click Retry
wait Installation successful
quit
"));
		Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
		// Details… showed the download error's page; Back returned to the installation's Retry.
		Assert.Contains ("Failed to download IDE from", screen);
		Assert.Contains ("Exception type: Xamarin.Web.Installer.DownloadException", screen);
		Assert.True (Directory.Exists ("/Applications/Visual Studio.app"));
	}

	[Fact]
	public void InstallationFailure_DetailsShowTheFailure_AndOpenTheLog ()
	{
		UninstallIdeAndAndroid ();
		var (screen, exitCode, _, opened) = WizardTests.RunProgram (WizardTests.ToInstallation + @"wait Installation failed.
click Details…
wait Open Installation Log
click Open Installation Log
click Back
wait Installation failed.
quit
", changeStore: store => File.WriteAllText (Path.Combine (store, IdeImage), "not a disk image"));
		Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
		Assert.Contains ("IDE installation failed with more than one exception (Attempt #3)", screen);
		Assert.Contains ("Failed to attach DMG image", screen);
		Assert.Contains ("-a Console.app", opened);
		Assert.False (Directory.Exists ("/Applications/Visual Studio.app"));
	}

	// With a sufficient Xcode in /Applications the Xcode page is skipped and the summary reminds of nothing.
	[Theory]
	[InlineData (false)]
	[InlineData (true)]
	public void InstallationSlides_ShowTheIdeAndOpenItsLink_AndTheSummaryLaunchesIt (bool xcodeInstalled)
	{
		UninstallIdeAndAndroid ();
		const string xcode = "/Applications/Xcode.app";
		if (xcodeInstalled) {
			Directory.CreateDirectory (xcode + "/Contents");
			File.WriteAllText (xcode + "/Contents/Info.plist", @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict><key>CFBundleIdentifier</key><string>com.apple.dt.Xcode</string>
<key>CFBundleShortVersionString</key><string>13.0</string></dict></plist>");
		}
		try {
			// No screen shows the last text: its wait holds the input open until the launch ends the program
			// (else the wait's time-out ends it with 1).
			var (screen, exitCode, _, opened) = WizardTests.RunProgram (
				(xcodeInstalled ? WizardTests.ToInstallation.Replace ("wait Some features require Xcode\nclick Continue\n", "") : WizardTests.ToInstallation) + @"wait Tour of the IDE
click Tour of the IDE
wait Installation successful
click Start Visual Studio for Mac
wait Visual Studio for Mac has started
");
			Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
			Assert.Contains ("Find tutorials, samples, and documentation", screen);
			// A click anywhere on the slide opens its link.
			Assert.Contains ("opened: https://go.microsoft.com/fwlink?linkid=856590", screen);
			Assert.Contains ("-F /Applications/Visual Studio.app", opened);
			if (xcodeInstalled)
				Assert.DoesNotContain ("Friendly reminder", screen);
			else
				Assert.Contains ("Friendly reminder to install Xcode.", screen);
		} finally {
			if (xcodeInstalled)
				Directory.Delete (xcode, true);
		}
	}
}
