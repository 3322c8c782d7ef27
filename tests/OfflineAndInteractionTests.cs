// Offline mode and the interactions page, with the program run as a process the way a user starts it:
// OfflineMode on and OfflineStorePath at a store that stubs/server/start builds, with no server running.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class OfflineAndInteractionTests
{
	const string ToProductSelection = @"wait Thank you for downloading
click Continue
wait Some features require Xcode
click Continue
wait What would you like to install?
";

	static (string screen, int exitCode, string home) RunOffline (string commands)
	{
		string dir = Path.Combine (Path.GetTempPath (), "offline-tests-" + Guid.NewGuid ().ToString ("N"));
		string store = Path.Combine (dir, "store"), home = Path.Combine (dir, "home"), app = Path.Combine (dir, "app");
		ItemInstallTests.BuildStore (store);
		Directory.CreateDirectory (home);
		// The program beside its own app config, so the settings are the offline ones.
		foreach (string file in Directory.GetFiles (AppContext.BaseDirectory, "*", SearchOption.AllDirectories)) {
			string copy = Path.Combine (app, Path.GetRelativePath (AppContext.BaseDirectory, file));
			Directory.CreateDirectory (Path.GetDirectoryName (copy));
			File.Copy (file, copy);
		}
		File.WriteAllText (Path.Combine (app, "MacInstaller.dll.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration><appSettings>
	<add key=""AndroidRepositoryUrl"" value=""{new Uri (Path.Combine (store, "android-repository.xml")).AbsoluteUri}"" />
	<add key=""OfflineMode"" value=""true"" />
	<add key=""OfflineStorePath"" value=""{store}"" />
</appSettings></configuration>");
		var psi = new ProcessStartInfo ("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		psi.ArgumentList.Add (Path.Combine (app, "MacInstaller.dll"));
		psi.Environment ["HOME"] = home;
		using (var p = Process.Start (psi)) {
			var error = p.StandardError.ReadToEndAsync ();
			p.StandardInput.Write (commands);
			p.StandardInput.Close ();
			string screen = p.StandardOutput.ReadToEnd ();
			Assert.True (p.WaitForExit (240000), "the program did not end");
			return (screen + error.Result, p.ExitCode, home);
		}
	}

	[Fact]
	public void OfflineMode_ReadsTheManifestFromTheStore ()
	{
		var (screen, exitCode, _) = RunOffline (ToProductSelection + "quit\n");
		Assert.Equal (0, exitCode);
		Assert.Contains ("[x] iOS + Xamarin.Forms", screen);
		Assert.DoesNotContain ("Resources not found in off-line mode", screen);
	}

	[Fact]
	public void Interactions_TheChosenAndroidSdkLocationIsInstalledInto ()
	{
		// The Android platform not installed yet (other tests may have installed it into the shared folders).
		foreach (string installed in new [] { "/Developer/MonoAndroid", "/Library/Frameworks/Xamarin.Android.framework" })
			if (Directory.Exists (installed))
				Directory.Delete (installed, true);
		var (screen, exitCode, home) = RunOffline (ToProductSelection + @"click Android + Xamarin.Forms
click iOS + Xamarin.Forms
click iOS + Xamarin.Forms
click Android + Xamarin.Forms
click Android SDK Location...
wait Change
click Done
click Install
wait Please configure the installation
click Continue
wait Installation successful
quit
");
		Assert.True (exitCode == 0, screen.Substring (Math.Max (0, screen.Length - 3000)));
		Assert.Contains ("Size to download:", screen);
		Assert.True (File.Exists (Path.Combine (home, "Library", "Android", "sdk", "platform-tools", "source.properties")), screen);
	}
}
