/*
 * Decides whether the Workbooks & Inspector app must be installed or updated by reading the
 * installed version from the bundle's Info.plist and comparing it with the offered version in
 * Info.Version. NeedsUpdate first resets IsInstalled, NeedsInstall and InstalledVersion, then asks
 * Detect for the installed version. A missing offered version, a failed detection or an unparsable
 * offered version each leaves NeedsInstall true. The bundle and plist paths are built once, in the
 * static constructor.
 */
using System;
using System.IO;
using System.Linq;

using Ionic.Zip;

using Xamarin.Installer.Common;
using Xamarin.MacDev;
using System.Web;
using System.Net.Http;
using Xamarin.Components.Ide.Web;

namespace Xamarin.Web.Installer.Installer
{
    public class InspectorSoftwareItem : BaseSoftwareItem
    {
        private const string ProductName = "Xamarin Workbooks & Inspector";

        private static readonly string AppPath;
        private static readonly string PlistPath;

        static InspectorSoftwareItem()
        {
            char separator = Path.DirectorySeparatorChar;
            // Starting from the separator alone makes the path rooted, e.g. /Applications/Xamarin
            // Workbooks.app on macOS.
            AppPath = Path.Combine(separator.ToString(), "Applications", "Xamarin Workbooks.app");
            PlistPath = Path.Combine(AppPath, "Contents", "Info.plist");
        }

        public override string ShortServerName => "Xamarin";

        protected override string IconBaseName => "icon-row-tools";

        #region Detect / Download / Install

        public override bool NeedsUpdate()
        {
            Log.Info($"Checking whether {ProductName} needs to be installed/update");
            // The state is reset so that results from an earlier call cannot carry over when
            // detection fails this time.
            IsInstalled = false;
            NeedsInstall = true;
            InstalledVersion = null;

            string productv = Info.Version;
            if (string.IsNullOrEmpty(productv))
            {
                Log.Info($"Version of {ProductName} is not a string");
            }
            else
            {
                Version inspectorv;
                if (Detect(out inspectorv))
                {
                    IsInstalled = true;
                    InstalledVersion = inspectorv;

                    Version newv;
                    // If the offered version cannot be parsed, the item still reports as
                    // installed, but NeedsInstall stays true.
                    if (!Version.TryParse(productv, out newv))
                    {
                        Log.Error($"Failed to parse new {ProductName} version from '{productv}'");
                    }
                    else
                    {
                        // A strict comparison: offered 1.3 against installed 1.2 gives true, and
                        // equal versions give false.
                        NeedsInstall = newv > inspectorv;
                    }
                }
            }
            
            if (NeedsInstall)
                Log.Info($"{ProductName} {Info.Version} needs to be installed.");

            return NeedsInstall;
        }

        /// <summary>
        /// Returns true only when the directory, the plist, its CFBundleShortVersionString entry
        /// and the parse all succeed. Each failure is logged and reported as not installed, with a
        /// null version.
        /// </summary>
        private bool Detect(out Version inspectorv)
        {
            inspectorv = null;
            if (!Directory.Exists(AppPath))
            {
                Log.Info($"{ProductName} app directory not found at '{AppPath}'");
                return false;
            }

            if (!File.Exists(PlistPath))
            {
                Log.Info($"{ProductName} app info not found at '{PlistPath}'. Cannot read version information");
                return false;
            }

            PDictionary plist = null;
            if (!Utilities.LoadPlist(PlistPath, out plist) || plist == null)
            {
                Log.Info($"Unable to read {ProductName} information file '{PlistPath}'");
                return false;
            }

            PString value;
            // A missing, null or empty short version string is treated the same as an absent app.
            if (!plist.TryGetValue("CFBundleShortVersionString", out value) || value == null || string.IsNullOrEmpty(value.Value))
            {
                Log.Info($"{ProductName}: no bundle version found.");
                return false;
            }

            Version rawv;
            if (!Version.TryParse(value.Value, out rawv))
            {
                Log.Info($"Unable to parse {ProductName} version info from string '{value.Value}'");
                return false;
            }

            inspectorv = rawv.CloneValidVersion(-1, -1, -1, -1);
            return true;
        }
        #endregion
    }
}
