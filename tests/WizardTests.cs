// The program as a user starts it: MacInstaller with its commands on stdin, its screen on stdout,
// reading the manifest from an offline store that stubs/server/start builds in a temporary folder.
// RunProgram is the one runner of the process tests: a copy of the program folder beside its own
// MacInstaller.dll.config, and a copy of the macOS tool stand-ins whose `open` also notes its
// arguments in a file (the command runner keeps its output).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xamarin.Installer.Common;
using Xunit;

public class WizardTests
{
	internal const string ToProductSelection = @"wait Thank you for downloading
click Continue
wait Some features require Xcode
click Continue
wait What would you like to install?
";

	// On to the installation: the Android row unticked and ticked again so that its details offer
	// the SDK location sheet, whose Done takes the default SDK; then the interactions page.
	internal const string ToInstallation = ToProductSelection + @"click Android + Xamarin.Forms
click Android + Xamarin.Forms
click Android SDK Location...
wait Change
click Done
click Install
wait Please configure the installation
click Continue
";

	// The settings the store's address gives (its folder as a file URL, ending in a slash).
	internal static string OnlineSettings (string storeUrl) => $@"
	<add key=""ManifestUrl"" value=""{storeUrl}InstallationManifest.xml"" />
	<add key=""AndroidRepositoryUrl"" value=""{storeUrl}android-repository.xml"" />";

	// changeStore runs on the store folder before the start; then, once the screen shows its text,
	// runs on the store folder while the program waits for its commands.
	internal static (string screen, int exitCode, string home, string opened) RunProgram (string commands, Func<string, string> settings = null, bool buildStore = true,
		Action<string> changeStore = null, (string shows, Action<string> change, string commands) then = default)
	{
		string dir = Path.Combine (Path.GetTempPath (), "wizard-tests-" + Guid.NewGuid ().ToString ("N"));
		string store = Path.Combine (dir, "store"), home = Path.Combine (dir, "home"), app = Path.Combine (dir, "app"), tools = Path.Combine (dir, "tools");
		string openLog = Path.Combine (dir, "open.log");
		if (buildStore)
			ItemInstallTests.BuildStore (store);
		changeStore?.Invoke (store);
		Directory.CreateDirectory (home);
		Directory.CreateDirectory (tools);
		foreach (string f in Directory.GetFiles (CommonUtilities.FindToolsDirectory ()))
			File.Copy (f, Path.Combine (tools, Path.GetFileName (f)));
		string open = Path.Combine (tools, "open");
		File.WriteAllText (open, File.ReadAllText (open).Replace ("#!/bin/sh\n", $"#!/bin/sh\necho \"$@\" >> '{openLog}'\n"));
		foreach (string file in Directory.GetFiles (AppContext.BaseDirectory, "*", SearchOption.AllDirectories)) {
			string copy = Path.Combine (app, Path.GetRelativePath (AppContext.BaseDirectory, file));
			Directory.CreateDirectory (Path.GetDirectoryName (copy));
			File.Copy (file, copy);
		}
		File.WriteAllText (Path.Combine (app, "MacInstaller.dll.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration><appSettings>{(settings ?? OnlineSettings) (new Uri (store + "/").AbsoluteUri)}
</appSettings></configuration>");
		var psi = new ProcessStartInfo ("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		psi.ArgumentList.Add (Path.Combine (app, "MacInstaller.dll"));
		psi.Environment ["HOME"] = home;
		psi.Environment ["MACOS_TOOLS_DIR"] = tools;
		var screen = new StringBuilder ();
		var shown = new ManualResetEventSlim ();
		using (var p = new Process { StartInfo = psi }) {
			p.OutputDataReceived += (o, e) => {
				lock (screen)
					screen.AppendLine (e.Data);
				// A line of the screen, not the echo of the `wait` for it.
				if (then.shows != null && e.Data != null && !e.Data.StartsWith ("> ") && e.Data.Contains (then.shows))
					shown.Set ();
			};
			p.Start ();
			p.BeginOutputReadLine ();
			var error = p.StandardError.ReadToEndAsync ();
			p.StandardInput.Write (commands);
			if (then.change != null) {
				p.StandardInput.Flush ();
				shown.Wait (TimeSpan.FromMinutes (3));
				then.change (store);
				p.StandardInput.Write (then.commands);
			}
			p.StandardInput.Close ();
			Assert.True (p.WaitForExit (240000), "the program did not end");
			p.WaitForExit ();
			return (screen + error.Result, p.ExitCode, home, File.Exists (openLog) ? File.ReadAllText (openLog) : "");
		}
	}

	[Fact]
	public void Wizard_WalksFromTheIntroductionToProductSelection ()
	{
		var (screen, exitCode, _, _) = RunProgram (ToProductSelection + "quit\n");
		Assert.Equal (0, exitCode);
		Assert.Contains ("[x] iOS + Xamarin.Forms", screen);
		Assert.Contains ("Visual Studio for Mac is a full featured IDE", screen);
	}
}
