// The program as a user starts it: MacInstaller with its commands on stdin, its screen on stdout,
// reading the manifest from an offline store that stubs/server/start builds in a temporary folder.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class WizardTests
{
	static (string screen, int exitCode) RunProgram (string commands)
	{
		string dir = Path.Combine (Path.GetTempPath (), "wizard-tests-" + Guid.NewGuid ().ToString ("N"));
		string store = Path.Combine (dir, "store"), home = Path.Combine (dir, "home");
		ItemInstallTests.BuildStore (store);
		Directory.CreateDirectory (home);
		File.WriteAllText (Path.Combine (AppContext.BaseDirectory, "MacInstaller.dll.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration><appSettings>
	<add key=""ManifestUrl"" value=""{new Uri (Path.Combine (store, "InstallationManifest.xml")).AbsoluteUri}"" />
	<add key=""AndroidRepositoryUrl"" value=""{new Uri (Path.Combine (store, "android-repository.xml")).AbsoluteUri}"" />
</appSettings></configuration>");
		try {
			var psi = new ProcessStartInfo ("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "MacInstaller.dll"));
			psi.Environment ["HOME"] = home;
			using (var p = Process.Start (psi)) {
				var error = p.StandardError.ReadToEndAsync ();
				p.StandardInput.Write (commands);
				p.StandardInput.Close ();
				string screen = p.StandardOutput.ReadToEnd ();
				Assert.True (p.WaitForExit (180000), "the program did not end");
				return (screen + error.Result, p.ExitCode);
			}
		} finally {
			Directory.Delete (dir, true);
		}
	}

	[Fact]
	public void Wizard_WalksFromTheIntroductionToProductSelection ()
	{
		var (screen, exitCode) = RunProgram (@"wait Thank you for downloading
click Continue
wait Some features require Xcode
click Continue
wait What would you like to install?
quit
");
		Assert.Equal (0, exitCode);
		Assert.Contains ("[x] iOS + Xamarin.Forms", screen);
		Assert.Contains ("Visual Studio for Mac is a full featured IDE", screen);
	}
}
