using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AppKit;
using Microsoft.VisualStudio.Telemetry;

using MonoDevelop.MacInterop;

using Mono.Unix;
using Mono.Unix.Native;

using Xamarin.Web.Installer.Resources;

using Xamarin.Web.Installer.Logging;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.BuildConfiguration;
using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer
{
    public class Utilities
    {
        #region Private Fields

        private const string unzipPath = "/usr/bin/unzip";
        private const string sysctlPath = "/usr/sbin/sysctl";

        private static MacUtilitiesConfiguration config      = null;
        private static string                    userName    = null;

#pragma warning disable 414
        private static readonly StringComparison DefaultPlatformComparison = StringComparison.Ordinal;
#pragma warning restore 414

        private static readonly object buildInfoLock = new object();

        #endregion Private Fields

        #region Public Fields

        public const uint       RETRIES                         = 3;

        public static readonly string UserApplicationDataPath = Helpers.UserApplicationDataPath;

        private const string    BUILD_TYPE                      = "";
        private const string    UNKNOWN_GIT_HASH                = "[unknown git hash]";

        private static bool     buildInfoRetrieved;
        private static string   VERSION_TAG;
        private static string   GIT_HASH;
        private static string   BUILD_DATE;

        public const TaskCreationOptions DefaultTaskCreationOptions         = TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent;
        public const TaskContinuationOptions DefaultTaskContinuationOptions = TaskContinuationOptions.PreferFairness | TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.OnlyOnRanToCompletion;

        #endregion Public Fields

        #region Public Delegates

        public delegate bool ProxyConfigurator (out bool userCancelled);

        #endregion Public Delegates

        #region Public Properties

        public static string UserName
        {
            get
            {
                if (!string.IsNullOrEmpty (userName))
                    return userName;
                return GetUserName ();
            }
            set { userName = value; }
        }

        static string GetUserName ()
        {
            return Environment.GetEnvironmentVariable ("USER");
        }

        public static bool LoadPlist (string filePath, out PDictionary pdict)
        {
            pdict = null;

            try {
                pdict = PDictionary.FromFile (filePath);
            } catch (Exception ex) {
                Log.Warning ("Unable to load plist from {0}. {1}", filePath, ex.Message);
                return false;
            }

            return pdict != null;
        }

        public static bool LoadPlistFromXml (string xml, out PDictionary pdict)
        {
            pdict = null;

            try {
                pdict = PObject.FromString (xml) as PDictionary;
            } catch (Exception ex) {
                Log.Warning ("Unable to parse plist from string. {0}", ex.Message);
                return false;
            }

            return pdict != null;
        }

        public static bool QuestionUser (NSAlertStyle style, string message, string description, string firstButtonText, string secondButtonText)
        {
            var alert = new NSAlert () {
                AlertStyle = style,
                MessageText = message,
                InformativeText = description
            };
            alert.AddButton (firstButtonText);
            alert.AddButton (secondButtonText);
            return alert.RunModal () ==  (int) NSAlertButtonReturn.Second;
        }

        public static string GetShortPath (string path)
        {
            return path;
        }

        public static string GetHomeDirectory ()
        {
            string home = Environment.GetEnvironmentVariable ("HOME");
            if (string.IsNullOrEmpty (home) || !Directory.Exists (home)) {
                home = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
            }

            return home;
        }

        public static void InformUser (NSAlertStyle style, string message, string description, string buttonText) 
        {
            var alert = new NSAlert () {
                AlertStyle = style,
                MessageText = message,
                InformativeText = description
            };
            alert.AddButton (buttonText);
            alert.RunModal ();
        }

        /// <summary>
        /// The start-up shared by the installers: the configuration, then the log files.
        /// </summary>
        public static void InitializeInstallerCommon ()
        {
            Init ();
            CreateAndRegisterLoggers ();
        }

        public static void Init ()
        {
            if (config != null)
                return;

            systemDrive = "/";

            if (UtilitiesConfigurationProvider == null) {
                config = new MacUtilitiesConfiguration ();
                return;
            }

            config = UtilitiesConfigurationProvider.Create () as MacUtilitiesConfiguration;
            if (config == null)
                throw new InvalidOperationException ("Invalid utilities configuration provider");
        }

        public static string GetDriveForPath (string path)
        {
            string dirPath = (path ?? string.Empty).Trim ();
            if (string.IsNullOrEmpty (dirPath)) {
                return "/";
            }

            var drives = UnixDriveInfo.GetDrives ();
            if (drives == null || drives.Length == 0)
                return "/";

            // The deepest mount point holding the path wins, as "/" holds every path.
            string deepest = "/";

            foreach (var drive in drives) {
                if (drive?.RootDirectory == null || string.IsNullOrEmpty (drive.RootDirectory.FullName))
                    continue;

                var driveRootDir = drive.RootDirectory.FullName;
                if (!driveRootDir.EndsWith ("/", StringComparison.Ordinal))
                    driveRootDir += "/";

                if (!path.StartsWith (driveRootDir, StringComparison.OrdinalIgnoreCase) || driveRootDir.Length <= deepest.Length)
                    continue;
                deepest = driveRootDir;
            }

            return deepest;
        }

        /// <summary>
        /// Unzips a ZIP archive using external utility. Returns 'false' if the utility isn't present
        /// or if unzipping failed.
        /// </summary>
        /// <returns><c>true</c>, if the archive was unzipped and false otherwise</returns>
        /// <param name="baseDirectory">Base directory into which to unzip the archive</param>
        /// <param name="file">Archive file path</param>
        static bool UnzipExternal (string baseDirectory, string file)
        {
            if (!File.Exists (unzipPath) || !IsFileExecutable (unzipPath, silent: true))
                return false;

            Log.Debug ("Processing ZIP archive with external utility");

            int exitCode;
            string output = CommonUtilities.RunCommand (unzipPath, out exitCode, "-o", file, "-d", baseDirectory);
            //
            // Exit code 1 is for width mismatches which, although erroneous, we can ignore since they won't affect us
            //
            if (exitCode != 0 && exitCode != 1) {
                if (!string.IsNullOrEmpty (output))
                    Log.Error ("Unzipping {0} failed with error code {1}. Output: {2}", file, exitCode, output);

                return false;
            }

            return true;
        }

        static bool VerifyExternal (string file)
        {
            if (!File.Exists (unzipPath) || !IsFileExecutable (unzipPath, silent: true))
                return false;

            Log.Debug ("Verifying zip archive");

            int exitCode;
            string output = CommonUtilities.RunCommand (unzipPath, out exitCode, "-t", file);
            //
            // Exit code 1 is for width mismatches which, although erroneous, we can ignore since they won't affect us
            //
            if (exitCode != 0 && exitCode != 1) {
                if (!string.IsNullOrEmpty (output))
                    Log.Error ("Verifying {0} failed with error code {1}. Output: {2}", file, exitCode, output);

                return false;
            }

            return true;
        }

        public static void OpenInstallationLog ()
        {
            if (string.IsNullOrEmpty (LogFilePath) || !FileExists (LogFilePath))
                return;

            int exitCode;
            string output = CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, "-a", "Console.app", LogFilePath);

            if (exitCode != 0)
                System.Diagnostics.Process.Start (LogFilePath);
        }

        public static bool GetMacPackageVersions (string productName, string updateVersionSource, string basePath, out Version updateVersion, out Version installedVersion)
        {
            updateVersion = null;
            installedVersion = null;
            if (!Version.TryParse (updateVersionSource, out updateVersion)) {
                Log.Error("Failed to parse '{0}' update version from '{1}'", productName, updateVersionSource);
                return false;
            }

            if (!Directory.Exists (basePath)) {
                Log.Info ("{0} base directory not found.", productName);
                return false;
            }

            string versionPath = Path.Combine (basePath, "Version");
            if (!FileExists (versionPath)) {
                Log.Info ("{0} version file not found.", productName);
                return false;
            }

            string version = File.ReadAllText (versionPath);
            if (string.IsNullOrEmpty (version)) {
                Log.Info ("{0} version file is empty.", productName);
                return false;
            }

            if (!Version.TryParse (version, out installedVersion)) {
                Log.Error ("Failed to parse installed {0} version'{1}'", productName, version);
                return false;
            }

            return true;
        }

        public static bool RunSysctl (string variable, out string value, bool silent = false)
        {
            if (string.IsNullOrEmpty (variable))
                throw new ArgumentException ("must not be null or empty", nameof (variable));

            value = null;
            if (!File.Exists (sysctlPath))
                return false;

            try {
                int exitCode;
                string output = CommonUtilities.RunCommand (sysctlPath, out exitCode, variable);
                if (exitCode != 0 || string.IsNullOrEmpty (output)) {
                    if (!silent) {
                        if (exitCode != 0)
                            Log.Info ("{0} failed with exit code {1}", sysctlPath, exitCode);
                        else
                            Log.Info ("{0} produced no output", sysctlPath);
                    }
                    return false;
                }

                var words = output.Split (new char[]{ ':' });
                if (words.Length != 2) {
                    if (!silent) {
                        Log.Info ("Unexpected output format of {0}: {1}", sysctlPath, output);
                    }
                    return false;
                }

                value = words [1].Trim ();

            } catch (Exception ex) {
                if (!silent) {
                    Log.Exception ("Failed to run {0}", ex, sysctlPath);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a command with elevated privileges
        /// </summary>
        /// <param name="lineProcessor">If the return value is 'null', this handler MUST be specified; otherwise it's ignored</param>
        /// <param name="state">A state to pass to <paramref name="lineProcessor"/></param>
        /// <param name="needsPrivileges">Specifies of the command needs privileges of not</param>
        /// <param name="auth">Authentication services</param>
        /// <param name="exitCode">Exit code of the process</param>
        /// <param name="command">Command to run</param>
        /// <param name="args">Command line arguments</param>
        /// <returns>Contents of the standard output from the executed process or <c>null</c> if the output is redirected to some stream</returns>
        public static string RunWithPrivileges<T> (Action<string, T> lineProcessor, T state, bool needsPrivileges, ref AuthorizationServices auth, out int exitCode, string command, params string [] args)
        {
            exitCode = int.MinValue;
            string res;
            string strArgs = string.Join (" ", args);

            if (needsPrivileges) {
                Log.Debug ("Running '{0} {1}' with privileges", command, strArgs);
                if (auth == null) {
                    Log.Debug ("Preauthenticating the command");
                    auth = new AuthorizationServices ("Xamarin Installer needs to install software with administrative privileges.");
                }
                res = auth.Run (lineProcessor, state, true, out exitCode, command, args);
            } else {
                Log.Debug ("Running '{0} {1}' without root privileges", command, strArgs);
                res = CommonUtilities.RunCommand (command, out exitCode, args);
            }

            if (exitCode != 0) {
                Log.Error ("Command '{0}' failed with error code '{1}'", command, exitCode);
            }

            return res;
        }

        public static bool GetFileStat (string filePath, out Stat sbuf, out bool exists)
        {
            sbuf = default(Stat);
            exists = false;

            if (string.IsNullOrEmpty (filePath))
                return false;

            if (Syscall.lstat (filePath, out sbuf) != 0) {
                var error = Stdlib.GetLastError ();
                if (error != Errno.ENOENT) {
                    exists = true;
                    Log.Error ("Stat failed for file '{0}'. {1}", filePath, Stdlib.strerror (Stdlib.GetLastError ()));
                }
                return false;
            }

            exists = true;
            return true;
        }

        public static bool IsCurrentUserRoot()
        {
            return Syscall.getuid() == uint.MinValue;
        }

        public static void EnsureCurrentUserIsNotRoot()
        {
            if (IsCurrentUserRoot())
            {
                Log.Error("Please restart the installer as a regular user");
                InformUser(
                    NSAlertStyle.Warning,
                    Mono.Unix.Catalog.GetString("Can't start the installer as root"),
                    Mono.Unix.Catalog.GetString("Please restart the installer as a regular user"),
                    Mono.Unix.Catalog.GetString("Quit"));
                NSRunningApplication.CurrentApplication.Terminate();
            }
        }

        #endregion Public Properties

        #region Public Methods

        public static bool ForceManifestFromResources
        {
            get;
            set;
        }

        public static string ForcedManifestUrl
        {
            get;
            set;
        }

        public static bool UseTestXamarinAndroidSDKManifest
        {
            get;
            set;
        }

        public static string TestXamarinAndroidSDKManifestURL
        {
            get;
            set;
        }

        public static ProxyConfigurator PlatformProxyConfigurator {
            get;
            set;
        }

        // Must be set before Init() is called!
        public static IUtilitiesConfigurationProvider UtilitiesConfigurationProvider {
            get;
            set;
        }

        static string systemDrive;
        public static string ProductName {
            get {
                return Config.ProductName;
            }
        }

        public static string SystemDrive {
            get {
                return systemDrive;
            }
        }

        internal static IInstrumentationHandler Instrumentation { get; private set; }

        internal static bool       InstrumentationActive {
            get { return Instrumentation != null; }
        }

        public static UtilitiesConfiguration Config {
            get {
                if (config == null) {
                    throw new InvalidOperationException ("Utilities have not been configured properly.");
                }

                return config;
            }
        }

        public static string ManifestDownloadRelativeURL {
            get {
                return Config.ManifestDownloadRelativeURL;
            }
        }

        public static OperatingSystemInfo OSInformation
        {
            get {
                return Config.OSInformation;
            }
        }

        static string          homeDirectory;
        public static string   HomeDirectory {
            get {
                if (string.IsNullOrEmpty (homeDirectory)) {
                    return GetHomeDirectory ();
                }
                return homeDirectory;
            }
            set {
                homeDirectory = value;
            }
        }

        public static IImageResourceProvider ImageResourceProvider {
            get {
                return Config.GetImageResourceProvider ();
            }
        }

        public static Installer.InstallationArchiveHandler ArchiveHandler {
            get {
                var handler = Config.ArchiveHandler;
                if (handler == null)
                    throw new InvalidOperationException ("Internal: archive handler not specified.");

                return handler;
            }
        }

        public static string LocalBasePath {
            get {
                return Config.LocalBasePath;
            }
        }

        public static string   BaseTempDirectory {
            get {
                return Path.Combine (Config.TemporaryDirectory, Config.BaseTempSubdirectory);
            }
        }

        public static string   DownloadsDirectory {
            get {
                return Path.Combine (BaseTempDirectory, "downloads");
            }
        }

        static Guid   installationId = Guid.Empty;
        public static Guid   InstallationId {
            get {
                if (installationId == Guid.Empty) {
                    installationId = Guid.NewGuid ();
                }
                return installationId;
            }
        }

        public static bool IsDebugBuild {
            get {
                #if DEBUG
                    return true;
                #else
                    return false;
                #endif
            }
        }

        static string logFilePath;
        public static string LogFilePath {
            get {
                return logFilePath;
            }
        }

        static int             fileLoggerId;
        public static int      FileLoggerId {
            get {
                return fileLoggerId;
            }
        }

        public static string FirstRunContentLocation {
            get {
                return Config.FirstRunContentLocation;
            }
        }

        static string userAgent;
        public static string UserAgent {
            get {
                if (string.IsNullOrEmpty(userAgent)) {
                    var version = GetInstallerVersion();
                    userAgent = $"XamarinInstaller {version.ToString()}";
                }
                return userAgent;
            }
        }

        public static string GetShortServerName (string url)
        {
            ISoftwareItem si;
            if (string.IsNullOrEmpty (url) || !InstallationState.Instance.UrlOwnerMap.TryGetValue (url, out si) || si == null || string.IsNullOrEmpty (si.ShortServerName))
                return Resources.Xamarin_Web_Installer_Installer_Utilities.UnknownServerName;

            return si.ShortServerName;
        }

        public static string FormatWebExceptionReason (WebException ex)
        {
            if (ex == null)
                return Resources.Xamarin_Web_Installer_Installer_Utilities.UnknownWebExceptionReason;

            switch (ex.Status) {
            case WebExceptionStatus.CacheEntryNotFound:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_CacheEntryNotFound;

            case WebExceptionStatus.ConnectFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ConnectFailure;

            case WebExceptionStatus.ConnectionClosed:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ConnectionClosed;

            case WebExceptionStatus.KeepAliveFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_KeepAliveFailure;

            case WebExceptionStatus.MessageLengthLimitExceeded:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_MessageLengthLimitExceeded;

            case WebExceptionStatus.NameResolutionFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_NameResolutionFailure;

            case WebExceptionStatus.Pending:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_Pending;

            case WebExceptionStatus.PipelineFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_PipelineFailure;

            case WebExceptionStatus.ProtocolError:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ProtocolError;

            case WebExceptionStatus.ProxyNameResolutionFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ProxyNameResolutionFailure;

            case WebExceptionStatus.ReceiveFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ReceiveFailure;

            case WebExceptionStatus.RequestCanceled:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_RequestCanceled;

            case WebExceptionStatus.RequestProhibitedByCachePolicy:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_RequestProhibitedByCachePolicy;

            case WebExceptionStatus.RequestProhibitedByProxy:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_RequestProhibitedByProxy;

            case WebExceptionStatus.SecureChannelFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_SecureChannelFailure;

            case WebExceptionStatus.SendFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_SendFailure;

            case WebExceptionStatus.ServerProtocolViolation:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_ServerProtocolViolation;

            case WebExceptionStatus.Success:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_Success;

            case WebExceptionStatus.Timeout:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_Timeout;

            case WebExceptionStatus.TrustFailure:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_TrustFailure;

            case WebExceptionStatus.UnknownError:
                return Resources.Xamarin_Web_Installer_Installer_Utilities.WebException_UnknownError;
            }

            return Resources.Xamarin_Web_Installer_Installer_Utilities.UnknownWebExceptionReason;
        }

        public static void CreateAndRegisterLoggers()
        {
            try {
                Log.AnonymizationMappings.TryAdd (HomeDirectory, "<USER_HOME>");
            } catch {}

            string logFilesPath = Config.LogFilesPath;
            long timestamp = DateTime.Now.Ticks;
            string fileName = string.Format ("InstallLog.{0}.txt", timestamp);
            logFilePath = Path.Combine (logFilesPath, fileName);
            // This one will only be used when the log file can't be written
            string fallbackPath = Path.Combine (logFilesPath, string.Format ("InstallLog.Fallback.{0}.txt", timestamp));
            BaseLogger.FallbackLogFilePath = fallbackPath;
            try {
                if (!Directory.Exists (logFilesPath))
                    Directory.CreateDirectory (logFilesPath);

                fileLoggerId = Log.RegisterLogger (new FileLogger (logFilePath));
            } catch (Exception ex) {
                Log.Exception ("Failed to register file logger", ex);
            }

            Log.Info ("Installation ID: {0}", InstallationId);
            Log.Info ("Operating system: {0}", OSInformation.ToString ());
            Log.Info ("Installer product: {0}", ProductName);
            Log.Info ("Installer version: {0}", GetInstallerVersionString ());
            LogStatus (InstallationStatus.InProgress);
        }

        public static void LogStatus(InstallationStatus status, InstallationFailureCause failureCause = InstallationFailureCause.Other, Exception ex = null, bool storeInGlobalState = true, string itemName = null, string state = null, string version = null, ulong downloadSize = 0)
        {
            string txt;

            switch (status)
            {
                case InstallationStatus.AbortedByUser:
                    txt = "Status: aborted by user";
                    Analytics.session.PostOperation("xamarininstaller/status/aborted", TelemetryResult.UserFault);
                    break;
                case InstallationStatus.Failed:
                    txt = "Status: failed.";
                    string excText;
                    if (ex != null)
                        excText = Log.Anonymize(ex.Message);
                    else
                        excText = "";
                    var failureEvent = new TelemetryEvent("xamarininstaller/status/componentfailed");
                    failureEvent.Properties["XamarinInstaller.Component.Name"] = itemName;
                    failureEvent.Properties["XamarinInstaller.Component.Version"] = version;
                    failureEvent.Properties["XamarinInstaller.Componenent.DownloadSize"] = downloadSize;
                    failureEvent.Properties["XamarinInstaller.Component.State"] = state;
                    failureEvent.Properties["XamarinInstaller.Component.Exception"] = excText;
                    Analytics.session.PostEvent(failureEvent);
                    break;
                case InstallationStatus.Successful:
                    txt = "Status: successful";
                    var successEvent = new TelemetryEvent("xamarininstaller/status/componentsuccess");
                    successEvent.Properties["XamarinInstaller.Component.Name"] = itemName;
                    successEvent.Properties["XamarinInstaller.Component.Version"] = version;
                    successEvent.Properties["XamarinInstaller.Componenent.DownloadSize"] = downloadSize;
                    successEvent.Properties["XamarinInstaller.Component.State"] = state;
                    Analytics.session.PostEvent(successEvent);
                    break;
                case InstallationStatus.AlreadyInstalled:
                    txt = "Status: already installed";
                    var alreadyEvent = new TelemetryEvent("xamarininstaller/status/componentskipped");
                    alreadyEvent.Properties["XamarinInstaller.Component.Name"] = itemName;
                    alreadyEvent.Properties["XamarinInstaller.Component.Version"] = version;
                    alreadyEvent.Properties["XamarinInstaller.Componenent.DownloadSize"] = downloadSize;
                    alreadyEvent.Properties["XamarinInstaller.Component.State"] = state;
                    Analytics.session.PostEvent(alreadyEvent);
                    break;
                case InstallationStatus.PartialSuccess:
                    txt = "Status: Installed with error";
                    var partialSuccessEvent = new TelemetryEvent("xamarininstaller/status/partialsuccess");
                    partialSuccessEvent.Properties["XamarinInstaller.Component.Name"] = itemName;
                    partialSuccessEvent.Properties["XamarinInstaller.Component.Version"] = version;
                    partialSuccessEvent.Properties["XamarinInstaller.Componenent.DownloadSize"] = downloadSize;
                    partialSuccessEvent.Properties["XamarinInstaller.Component.State"] = state;
                    Analytics.session.PostEvent(partialSuccessEvent);
                    break;
                case InstallationStatus.UnhandledException:
                    txt = "Status: unhandled exception caught";
                    break;
                case InstallationStatus.InProgress:
                    txt = "Status: in progress";
                    break;
                case InstallationStatus.Completed:
                    txt = "Status: completed";
                    break;
                case InstallationStatus.InvalidStatus:
                    txt = "Status: invalid";
                    break;
                default:
                    txt = $"Status: unknown - {status}, folding to invalid";
                    status = InstallationStatus.InvalidStatus;
                    Analytics.session.PostOperation("xamarininstaller/status/invalid", TelemetryResult.Failure, status.AsString());
                    break;
            }

            if (storeInGlobalState) {
                InstallationState.Instance.Status = status;
            }

            try
            {
                var errorContext = new LoggerErrorContext();
                errorContext.Add(new StatusLoggerData(status, failureCause));
                Log.Info(txt, errorContext);

                if (status == InstallationStatus.UnhandledException && ex != null)
                    Log.Exception("Unhandled exception caught.", ex);
            }
            catch (Exception statusLogEx)
            {
                BaseLogger.WriteFallback(LogErrorLevel.Error, $"Failed to log status. {statusLogEx}");
            }
        }

        /// <summary>
        /// Unzips a ZIP archive to a directory and skips the top-level directory. Use <paramref name="ignoreTopLevelDirChecks"/> to
        /// unzip files that don't have one.
        /// </summary>
        /// <param name="baseDirectory">Base directory for unzipping</param>
        /// <param name="file">ZIP file path</param>
        /// <param name="fileOwnerName">Name of the software item owning the archive</param>
        /// <param name="ignoreTopLevelDirChecks">If 'true' and archive doesn't contain top-level directory, its contents are unzipped right into base directory; otherwise exception is thrown</param>
        /// <returns></returns>
        public static string Unzip(string baseDirectory, string file, string fileOwnerName = null, bool ignoreTopLevelDirChecks = false)
        {
            Log.Info("Unzipping file '{0}' to directory '{1}", file, baseDirectory);

            if (string.IsNullOrEmpty(baseDirectory))
            {
                Log.Error($"No base directory given, unable to unzip. Please file a bug: {Constants.FWLink.BugReport}");
                throw new InstallException(Resources.Xamarin_Web_Installer_Installer_Utilities.UnzipNoBaseDirectory);
            }

            if (string.IsNullOrEmpty(file))
            {
                Log.Error("No ZIP archive specified.");
                throw new InstallException(Resources.Xamarin_Web_Installer_Installer_Utilities.UnzipNoArchive);
            }

            if (!Directory.Exists(baseDirectory))
            {
                try
                {
                    Directory.CreateDirectory(baseDirectory);
                }
                catch (Exception ex)
                {
                    Log.Exception($"Failed to create base directory '{baseDirectory}' to unzip archive.", ex);
                    Log.Info("Please try creating the directory manually and try again");
                    return null;
                }
            }

            if (true == UnzipExternal(baseDirectory, file))
            {
                string firstDirectoryToReturn = null;
                string[] dirs = Directory.GetDirectories(baseDirectory);

                switch (dirs.Length)
                {
                    case 0:
                        if (!ignoreTopLevelDirChecks)
                            throw new InvalidOperationException($"No top-level directory in archive. Please report: {Constants.FWLink.BugReport}");
                        firstDirectoryToReturn = ".";
                        break;

                    case 1:
                        firstDirectoryToReturn = dirs[0];
                        break;

                    default:
                        if (!ignoreTopLevelDirChecks)
                            throw new InvalidOperationException($"Too many top-level directories in archive. Please report: {Constants.FWLink.BugReport}");
                        firstDirectoryToReturn = ".";
                        break;
                }

                string unzippedBaseDir = Path.GetFullPath(Path.Combine(baseDirectory, firstDirectoryToReturn));
                Log.Info($"Archive unzipped to '{unzippedBaseDir}'");
                return unzippedBaseDir;
            }
            else
            {
                LogStatus(InstallationStatus.Failed, failureCause: InstallationFailureCause.Other, itemName: file, state: "Unzip");
                Log.Info($"Please try opening the ZIP archive manually, and report any issues: {Constants.FWLink.BugReport}");
            }

            throw new InstallException(string.Format(Resources.Xamarin_Web_Installer_Installer_Utilities.UnzipException, file));
        }

        static Stream GetInstallerManifestResourceStream (string name)
        {
            var conf = Config;
            var assemblies = conf.ResourceAssemblies;

            if (assemblies == null || assemblies.Count <= 0)
                return null;

            foreach (Assembly asm in assemblies) {
                if (asm == null)
                    continue;

                Stream ret = GetManifestResourceStream (asm, name, conf.ManifestResourceNamespace);
                if (ret != null) {
                    return ret;
                }
            }

            return null;
        }

        public static Stream GetManifestResourceStream (Assembly asm, string name, string ns)
        {
            if (string.IsNullOrEmpty (name))
                throw new ArgumentNullException ("name");

            if (ns == null)
                ns = string.Empty;
            else
                ns = ns + ".";

            try {
                return asm.GetManifestResourceStream (ns + name);
            } catch (Exception ex) {
                Log.Exception ("Failed to retrieve manifest resource '{0}'. Exception was thrown.", ex, name);
                return null;
            }
        }

        public static InstallationSizes GetInstallationSizes ()
        {
            Log.Info ("Retrieving installation size manifest.");
            var manifest = GetManifest ("Installation size manifest", Config.SizesResourceName, Config.SizesDownloadRelativeURL, throwOnMissing: false);
            if (string.IsNullOrEmpty (manifest))
                return null;

            var ret = new InstallationSizes ();
            ret.FillFromXML (manifest);
            return ret;
        }

        public static string GetInstallerManifest ()
        {
            Log.Info ("Retrieving installation manifest.");
            return GetManifest ("Installation manifest", Config.ManifestResourceName, ManifestDownloadRelativeURL, fallbackToEmbedded: true);
        }

        public static void FallBackToEmbeddedManifest (InstallationState iis = null)
        {
            if (iis == null) {
                iis = InstallationState.Instance;
            }

            string baseFilePath = null;

            try {
                baseFilePath = GetEmbeddedInstallerManifest (quiet: true, throwOnMissing: false);
            } catch (Exception ex) {
                Log.Exception ("Warning: failed to read the embedded manifest. Installation may fail if the online manifest isn't read.", ex);
                // Not fatal
            }

            iis.SetInstallationPath (baseFilePath, force: true);
        }

        public static string GetEmbeddedInstallationSizes (bool quiet = true, bool throwOnMissing = false)
        {
            return LoadEmbeddedManifest (quiet, Config.SizesResourceName, "Installation sizes", throwOnMissing);
        }

        public static string GetEmbeddedInstallerManifest (bool quiet = true, bool throwOnMissing = false)
        {
            return LoadEmbeddedManifest (quiet, Config.ManifestResourceName, "Installation manifest", throwOnMissing);
        }

        static string LoadEmbeddedManifest (bool quiet, string resourceName, string description, bool throwOnMissing)
        {
            bool             throwRequested    = false;
            Exception        exception         = null;
            Stream           stream            = null;

            try {
                stream = GetInstallerManifestResourceStream (resourceName);
            } catch (Exception ex) {
                if (!quiet) {
                    Log.Exception ("{0} resource stream retrieval failure.", ex, description);
                }
                exception = ex;
                throwRequested = throwOnMissing;
            }

            try {
                if (!quiet) {
                    Log.Info ("{0}: reading from assembly.", description);
                }

                if (stream == null) {
                    throwRequested = throwOnMissing;
                } else {
                    using (var reader = new StreamReader (stream, Encoding.UTF8)) {
                        return reader.ReadToEnd ();
                    }
                }
            } catch (Exception ex) {
                if (!quiet) {
                    Log.Exception ("{0}: failed to retrieve resource from assembly. Exception was thrown.", ex, description);
                }
                exception = ex;
                throwRequested = throwOnMissing;
            }

            if (throwRequested) {
                throw new InstallException (Resources.Xamarin_Web_Installer_Installer_Utilities.CannotGetListFromResources, exception);
            }

            return null;
        }

        /// <summary>
        /// Gets the manifest file. Returns a string with the contents from the file or null if the file is missing
        /// (but only if fineIfMissing is set to true).
        /// </summary>
        /// <returns>The manifest.</returns>
        /// <param name="description">Description.</param>
        /// <param name="resourceName">Resource name.</param>
        static string GetManifest (string description, string resourceName, string resourceRelativeUrl, bool throwOnMissing = true, bool fineIfMissing = false, bool fallbackToEmbedded = false)
        {
            string remoteFilePath = null;

            if (!string.IsNullOrEmpty (ForcedManifestUrl)) {
                remoteFilePath = ForcedManifestUrl;
                Log.Info ("Retrieving manifest from custom URL: {0}", remoteFilePath);
            } else {
                if (InstallationState.Instance.OfflineMode) {
                    string path = resourceRelativeUrl;
                    if (path [0] == '/')
                        path = path.Substring (1);
                    remoteFilePath = "file://localhost" + GetOfflineModePathFromUrl ("file:///" + path);
                } else {
                    remoteFilePath = "https://static.vendor.example/installer_assets/v7-7/" + resourceRelativeUrl;
                }
                Log.Info ("Retrieving manifest from URL: {0}", remoteFilePath);
            }

            string remote = null;

            if (!ForceManifestFromResources) {
                string filePath;

                try {
                    var uri      = new Uri (remoteFilePath);
                    var fi       = DownloadService.Instance.DownloadFile (uri);
                    filePath     = fi.FullName;
                } catch (Exception downloadEx) {
                    if (!fineIfMissing)
                        Log.Exception ("Failed to download resource from '{0}'", downloadEx, remoteFilePath);
                    filePath = null;
                }

                if (!string.IsNullOrEmpty (filePath) && File.Exists (filePath)) {
                    remote = File.ReadAllText (filePath);
                    return remote;
                }

                if (fineIfMissing) {
                    return null;
                }
            }

            if (InstallationState.Instance.OfflineMode) {
                if (throwOnMissing)
                    throw new InvalidOperationException ("Resources not found in off-line mode.");
                return null;
            }

            if (fallbackToEmbedded) {
                remote = LoadEmbeddedManifest (false, resourceName, description, throwOnMissing);
            }

            return remote;
        }

        static string GetLocalizedLicenseFromResources (string baseName, string extension, string licenseName, bool throwOnError)
        {
            var currentCulture = Thread.CurrentThread.CurrentUICulture;
            string cultureName = currentCulture.Name;
            string cultureTwoLetter = currentCulture.TwoLetterISOLanguageName;

            var licenseResourceNames = new List<string>
            {
                $"{baseName}.{cultureName}{extension}",
                $"{baseName}.{cultureTwoLetter}{extension}",
                $"{baseName}{extension}"
            };

            Stream      licenseStream   = null;
            var licenseExceptions       = new List<Exception>();

            foreach (string licenseResourceName in licenseResourceNames)
            {
                try
                {
                    Log.Debug($"Attempting to read license '{licenseName}' resource {licenseResourceName} from manifest resources");
                    licenseStream = GetInstallerManifestResourceStream(licenseResourceName);
                    if (licenseStream != null)
                        break;
                }
                catch (Exception ex)
                {
                    Log.Info($"License '{licenseName}' resource '{licenseResourceName}' could not be read from manifest resources. {ex.Message} ({ex.GetType()})");
                    licenseExceptions.Add(ex);
                }
            }

            if (licenseStream == null)
            {
                if (throwOnError && licenseExceptions.Count > 0)
                {
                    string msg = string.Format("Failed to retrieve license '{0}' from resources", licenseName);
                    Log.Info($"Could not retreive the localized license. Please file a bug: {Constants.FWLink.BugReport}");
                    if (licenseExceptions.Count == 1)
                        throw new InstallException(msg, licenseExceptions[0]);
                    throw new InstallException(msg, new AggregateException(licenseExceptions));
                }
                return null;
            }

            string licenseText = null;
            try
            {
                using (var reader = new StreamReader(licenseStream, Encoding.UTF8))
                {
                    licenseText = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to read license '{0}' from resource stream", licenseName);
                Log.Exception(msg, ex);
                if (throwOnError)
                    throw new InstallException(msg, ex);
            }
            finally
            {
                licenseStream?.Dispose();
            }

            return licenseText;
        }

        public static string GetLicenseFromResources (string softwareItemName, bool throwOnError = true)
        {
            if (string.IsNullOrEmpty (softwareItemName)) {
                if (throwOnError)
                    throw new ArgumentNullException ("softwareItemName");
                return null;
            }

            return GetLocalizedLicenseFromResources (
                string.Format ("{0}License", softwareItemName),
                Config.LicenseResourceExtension,
                string.Format("{0} License", softwareItemName),
                throwOnError);
        }

        /// <summary>
        /// Returns proxied path to off-line resource or original URL if not in off-line mode
        /// </summary>
        public static string GetOfflineModePathFromUrl (string url, string fileNameOverride = null)
        {
            if (!InstallationState.Instance.OfflineMode)
                return url;

            url = (url ?? string.Empty).Trim ();
            if (string.IsNullOrEmpty (url))
                return string.Empty;

            var uri = new Uri(url);
            string path;
            if (uri.AbsolutePath.Length > 0)
                path = uri.AbsolutePath.Substring (1);
            else
                path = string.Empty;
            string file = Path.Combine (InstallationState.Instance.OfflineStorePath, path).Replace (Path.DirectorySeparatorChar, '/');
            if (string.IsNullOrEmpty (fileNameOverride))
                return file;

            return Path.Combine (Path.GetDirectoryName (file), fileNameOverride);
        }

        public static bool ValidateDownloadedFile (string filePath, long length = -1)
        {
            if (string.IsNullOrEmpty (filePath))
                return false;

            if (!File.Exists (filePath))
                return false;

            if (length >= 0) {
                var fi = new FileInfo (filePath);
                if (fi.Length != length)
                    return false;
            }

            return IsValidFile (filePath);
        }

        static void GetFileNameAndLocation (string url, out string fileName, out string filePath, string targetFileName = null)
        {
            if (!string.IsNullOrEmpty (targetFileName)) {
                fileName = targetFileName;
            } else {
                int idx = url.LastIndexOf ('/');
                if (idx >= 0) {
                    string tmp = url.Substring (idx + 1);
                    int q = tmp.IndexOf ('?');
                    if (q >= 0) {
                        tmp = tmp.Substring (0, q);
                    }
                    fileName = tmp;
                } else {
                    fileName = url;
                }
            }

            filePath = Path.Combine (DownloadsDirectory, fileName);
            string baseDir = Path.GetDirectoryName (filePath);
            if (!Directory.Exists (baseDir)) {
                try {
                    Directory.CreateDirectory (baseDir);
                } catch (Exception ex) {
                    Log.Exception ("Failed to create private directory for downloads ({0}), will fall back to the system temporary directory.", ex, baseDir);
                    baseDir = Path.GetTempPath ();
                    filePath = Path.Combine (baseDir, fileName);
                }
            }
        }

        public static bool SuccessfulRequest(FileWebResponse response)
        {
            if (response == null)
                throw new InvalidOperationException("Expected a file response");

            return response.ContentLength > 0;
        }

        public static bool SuccessfulRequest(HttpWebResponse response)
        {
            if (response == null)
                throw new InvalidOperationException("Expected a HTTP response");

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    if (string.Compare(response.ResponseUri.ToString(), "http://vendor.example/404", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Log.Info("Xamarin returned 404");
                        return false;
                    }
                    return true;
                case HttpStatusCode.NotModified:
                    // lie for not modified items, they are already downloaded
                    return true;
                default:
                    Log.Error("Download failed with error status {0}", response.StatusCode);
                    return false;
            }
        }

        static bool IsValidFile (string path)
        {
            bool result;
            if (Config.ValidateFile (path, out result))
                return result;

            var ext = Path.GetExtension (path);
            if (string.Compare (".zip", ext, StringComparison.OrdinalIgnoreCase) == 0) {
                if (!VerifyExternal (path)) {
                    LogStatus(InstallationStatus.Failed, failureCause: InstallationFailureCause.Other, itemName: path, state: "Unzip");

                    Log.Info($"Zip archive verification failed. Please try opening the ZIP archive manually, and report any issues: {Constants.FWLink.BugReport}");
                    return false;
                }
                Log.Debug ("File {0} is a valid ZIP archive", path);
                return true;
            }

            return false;
        }

        public static bool DeleteDirectoryRecursively(string path, bool throwOnError = false)
        {
            return CommonUtilities.DeleteDirectoryRecursively(path, throwOnError);
        }

        public static Version GetInstallerVersion ()
        {
            return typeof (Utilities).Assembly.GetName ().Version;
        }

        static string GetCurrentDateForVersion ()
        {
            return DateTime.UtcNow.ToString (CultureInfo.GetCultureInfo ("en-GB"));
        }

        static void EnsureBuildInfo ()
        {
            lock (buildInfoLock) {
                if (buildInfoRetrieved)
                    return;

                buildInfoRetrieved = true;
                string informational = null;
                Assembly assembly = typeof (Utilities).Assembly;
                foreach (object attribute in assembly.GetCustomAttributes (typeof(AssemblyInformationalVersionAttribute), inherit: true)) {
                    var infoAttr = attribute as AssemblyInformationalVersionAttribute;
                    if (infoAttr == null)
                        continue;

                    informational = infoAttr.InformationalVersion;
                    break;
                }

                string[] parts = !string.IsNullOrEmpty (informational) ? informational.Split (new char[]{ ';' }) : null;
                if (parts == null || parts.Length < 3) {
                    VERSION_TAG = BUILD_TYPE;
                    GIT_HASH = UNKNOWN_GIT_HASH;
                    BUILD_DATE = GetCurrentDateForVersion ();
                    return;
                }

                string part;
                part = parts [0].SafeTrim ();
                GIT_HASH = string.IsNullOrEmpty (part) ? UNKNOWN_GIT_HASH : part;

                part = parts [1].SafeTrim ();
                VERSION_TAG = string.IsNullOrEmpty (part) ? "default" : part;

                part = parts [2].SafeTrim ();
                BUILD_DATE = string.IsNullOrEmpty (part) ? GetCurrentDateForVersion () : part;
            }
        }

        public static string GetInstallerVersionString ()
        {
            Version version = GetInstallerVersion ();
            var sb = new StringBuilder (version == null ? "0.0.0.0" : version.ToString ());
            EnsureBuildInfo ();
            sb.Append (' ');
            sb.Append (VERSION_TAG);
            sb.Append (" (");
            sb.Append (GIT_HASH);
            sb.Append (" on ");
            sb.Append (BUILD_DATE);
            sb.Append (")");

            return sb.ToString ();
        }

        public static bool Generic64BitOSCheck()
        {
            if (Environment.Is64BitOperatingSystem)
                return true;

            return false;
        }

        public static void CopyDirectory(string sourceDirName, string destDirName, bool overwrite = false)
        {
            CommonUtilities.CopyDirectory(sourceDirName, destDirName, overwrite);
        }

        public static void MoveDirectory(string sourceDirName, string destDirName, bool move = true, bool overwrite = false, bool createSourceDirRootAtDestination = false, HashSet<string> ignoreDirectories = null)
        {
            CommonUtilities.MoveDirectory(sourceDirName, destDirName, move, overwrite, createSourceDirRootAtDestination);
        }

        public static bool IsSpecialFile (string path)
        {
            if (string.IsNullOrEmpty (path))
                return false;

            return config.IsSpecialFile (path);
        }

        public static void RegisterPlatformSpecificSoftwareItemHandlers (Dictionary<string, Type> handlers)
        {
            Config.RegisterSoftwareItemHandlers (handlers);
        }

        public static void CopySpecialFile(string source, string target)
        {
            config.CopySpecialFile (source, target);
        }

        public static bool FileExists (string filePath, bool followSymlinks = true)
        {
            return Config.FileExists (filePath, followSymlinks);
        }

        public static string GetPathFileName (string path)
        {
            return Path.GetFileName (path?.TrimEnd ('/'));
        }

        public static bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
        {
            return Config.IsFileExecutable (binaryPath, name, silent);
        }

        public static double CalculatePercent (double current, double max)
        {
            return Math.Round(current * 100 / max, 2);
        }

        public static void FormatSpeed (UInt64 bytesPerSecond, out decimal value, out string unit)
        {
            SizeFormatter.FormatBytes (bytesPerSecond, out value, out unit);
            value = SignificantNumber (value, 3);
            unit = $"{unit}/s";
        }

        public static void FormatSize (UInt64 dSize, out decimal value, out string unit)
        {
            SizeFormatter.FormatBytes (dSize, out value, out unit);
            value = SignificantNumber (value, 3);
        }

        public static string FormatSize (UInt64 dSize)
        {
            decimal value;
            string unit;
            FormatSize (dSize, out value, out unit);
            return $"{value} {unit}";
        }

        public static decimal SignificantNumber (decimal number, int maxDigitCount)
        {
            decimal n = number;

            for (; n > 1 && maxDigitCount > 0; maxDigitCount--, n /= 10) {
            }

            return Math.Round (number, maxDigitCount);
        }

        public static void MakeFileExecutable (string binaryPath)
        {
            Config.MakeFileExecutable (binaryPath);
        }

        /// <param name="byName">Process name 'Foo' will match both 'Foo' and 'FooBar', hence the need for 'inPath'</param>
        /// <param name="inPath">Specify full path to the executable binary to reduce the list of matches</param>
        public static Process GetProcess (string byName = null, string inPath = null)
        {
            bool namedProcess = !string.IsNullOrEmpty (byName);
            bool fileFilter   = !string.IsNullOrEmpty (inPath);
            string fileName;

            if (!namedProcess && !fileFilter)
                throw new InvalidOperationException ("Either byName or inPath must be passed.");
            
            foreach (var p in Process.GetProcesses()) {
                if (p == null)
                    continue;

                try {
                    if (p.HasExited)
                        continue;
                } catch (Exception) {
                    continue;
                }

                fileName = null;
                if (fileFilter) {
                    try {
                        if (p.MainModule == null)
                            continue; // This should end up in an exception handler as well

                        fileName = p.MainModule.FileName;
                        if (string.IsNullOrEmpty (fileName))
                            continue;
                    } catch (Exception) {
                    }
                }

                if (string.IsNullOrEmpty (fileName) && !namedProcess)
                    continue;
                if (!string.IsNullOrEmpty (fileName) && string.Compare (fileName, inPath, StringComparison.Ordinal) != 0)
                    continue;

                try {
                    if (namedProcess && string.Compare (byName, p.ProcessName, StringComparison.OrdinalIgnoreCase) != 0)
                        continue;
                } catch (Exception) {
                    continue;
                }
                return p;
            }

            return null;
        }

        public static void KillProcess (string processName)
        {
            string name = (processName ?? string.Empty).Trim ();
            if (string.IsNullOrEmpty (name))
                return;

            try {
                var process = GetProcess (name);
                if (process == null)
                    return;
                process.Kill ();
            } catch (Exception) {
                Log.Warning ("Failed to kill process '{0}'", name);
            }
        }

        //
        // The format is a comma-separated list of strings because translators can choose whether we need a spae
        // after the comma or not.
        //
        public static string GetStateInfoForProductSelectionItem (ISoftwareItem si, string updateString = null, string installedString = null, string requiredString = null)
        {
            var allParts = new List<string> ();

            if (si.NeedsInstall) {
                if (si.IsInstalled)
                    allParts.Add (updateString ?? "update");
            } else if (si.IsInstalled) {
                allParts.Add (installedString ?? "installed");
            }

            if (si.IsRequiredDependency) {
                allParts.Add (requiredString ?? "required");
            }

            if (allParts.Count == 0)
                return null;

            return string.Join (",", allParts);
        }

        public static string GetShortStateForProductSelectionItem (ISoftwareItem si, string updateString = null, string installedString = null, string requiredString = null)
        {
            if (si.IsInstalled) {
                if (si.NeedsInstall)
                    return updateString ?? "update";
                return installedString ?? "installed";
            }

            if (si.IsRequiredDependency) {
                return requiredString;
            }

            return null;
        }
        
        public static string GetTitleForProductSelectionItem (ISoftwareItem si)
        {
            string parens = GetStateInfoForProductSelectionItem (si);
            if (string.IsNullOrEmpty (parens))
                return string.Format ("{0}", si.Name);

            return string.Format ("{0} ({1})", si.Name, parens);
        }

        public static void ForEachDependency (ISoftwareItem si, Action<ISoftwareItem> code)
        {
            if (si == null)
                throw new ArgumentNullException (nameof (si));

            if (si.DependsOn == null || si.DependsOn.Count == 0)
                return;

            if (code == null)
                throw new ArgumentNullException (nameof (code));

            InstallationState iis = InstallationState.Instance;
            foreach (var dep in si.DependsOn) {
                string key = dep?.Trim ();
                if (string.IsNullOrEmpty (key))
                    continue;

                ISoftwareItem item = iis.GetSoftwareItemByGenericName (key);
                if (item == null)
                    continue;

                code (item);
            }
        }

        public static void UpdateInstallationStateAndInteractions ()
        {
            InstallationState iis = InstallationState.Instance;

            foreach (var si in iis.SoftwareItems.Values) {
                if (si == null || !si.IsSelectable)
                    continue;
                if (si.UserSelectedForInstallation == UserSelectionState.Selected)
                    si.SelectedForInstallation = true;
                if (si.SelectedForInstallation && si.NeedsInstall)
                    continue;

                si.NeedsInstall = false;
                if (iis.UserInteractions == null || iis.UserInteractions.Count == 0)
                    continue;

                foreach (var interaction in iis.UserInteractions.Where (interaction => interaction != null && interaction.Owner == si).ToList ()) {
                    iis.UserInteractions.Remove (interaction);
                }
            }
        }

        static void UpdateDepCount (Dictionary<ISoftwareItem, int> depcount, ISoftwareItem si, int value)
        {
            if (!depcount.ContainsKey (si))
                depcount.Add (si, si.IsSelectable ? 0 : 1);

            if (value == 0 || (value < 0 && !si.IsSelectable && depcount [si] == 1)) {
                //
                // Don't allow unselecting non-selectable items
                //
                return;
            }

            if (value < 0 && depcount [si] == 0)
                return; // Don't let the count go into negative values

            depcount [si] += value;
        }

        public static void GatherAllDependencies (ISoftwareItem si, HashSet<ISoftwareItem> items)
        {
            if (!items.Contains (si))
                items.Add (si);
            ForEachDependency (si, delegate(ISoftwareItem dsi) {
                if (items.Contains (dsi))
                    return;

                GatherAllDependencies (dsi, items);
            });
        }

        public static Dictionary<ISoftwareItem, int> UpdateComponentsInstallationState (ISoftwareItem changedSI = null)
        {
            InstallationState iis = InstallationState.Instance;
            var depcount = new Dictionary<ISoftwareItem, int> ();
            List<ISoftwareItem> all;
            bool updateCounts = false;

            if (changedSI != null) {
                HashSet<ISoftwareItem> items = new HashSet<ISoftwareItem> {
                    changedSI
                };
                GatherAllDependencies (changedSI, items);
                all = new List<ISoftwareItem> (items);
                UpdateDepCount (depcount, changedSI, (changedSI.SelectedForInstallation || changedSI.UserSelectedForInstallation == UserSelectionState.Selected) ? 1 : -1);
            } else {
                all = (from kvp in iis.SoftwareItems where kvp.Value != null select kvp.Value).ToList ();
                updateCounts = true;
            }

            foreach (ISoftwareItem si in all) {
                if (updateCounts)
                    UpdateDepCount (depcount, si, (si.SelectedForInstallation || si.UserSelectedForInstallation == UserSelectionState.Selected) ? 1 : -1);

                ForEachDependency (si, delegate(ISoftwareItem dsi) {
                    bool selected = dsi.UserSelectedForInstallation == UserSelectionState.Selected || si.SelectedForInstallation || si.UserSelectedForInstallation == UserSelectionState.Selected;
                    dsi.SelectedForInstallation = true;
                    dsi.IsRequiredDependency = true;
                    UpdateDepCount (depcount, dsi, selected ? 1 : -1);
                });
            }

            while (depcount.Count (kvp => kvp.Value == 0) > 0) {
                var toRemove = (from kvp in depcount where kvp.Value == 0 select kvp.Key).ToList ();

                foreach (var item in toRemove) {
                    item.SelectedForInstallation = false;
                    item.IsRequiredDependency = false;
                    depcount.Remove (item);
                    ForEachDependency (item, delegate(ISoftwareItem dsi) {
                        UpdateDepCount (depcount, dsi, -1);
                    });
                }
            }

            return depcount;
        }

        /// <summary>
        /// Recursively selects all dependencies for other products. Does not select software already installed. 
        /// </summary>
        public static void SelectAllDependencies (Xamarin.Web.Installer.Installer.ISoftwareItem si, bool value)
        {
            if (si.NeedsInstall) {
                si.UserSelectedForInstallation = value ? UserSelectionState.Selected : UserSelectionState.Unselected;
            }
            HashSet<ISoftwareItem> dependencies = new HashSet<ISoftwareItem> ();
            GatherAllDependencies (si, dependencies);

            //
            // Remove self and the installed packages
            //
            dependencies.RemoveWhere ((item) => (item.GenericName == si.GenericName));
            dependencies.RemoveWhere ((item) => (item.IsInstalled));

            if (!si.IsInstalled) {
                foreach (var dsi in dependencies) {
                    SelectAllDependencies (dsi, value);
                }
            }
        }

        /// <summary>
        /// Returns a list of drives which don't have enough space to store all the
        /// packages in the "user's" selection list. If null or empty list is returned, no space checks failed.
        /// </summary>
        /// <returns>The drives without enough space.</returns>
        public static List<System.IO.DriveInfo> GetDrivesWithoutEnoughSpace ()
        {
            var drives = InstallationState.Instance.RequiredDiskSpace;
            if (drives == null || drives.Count == 0)
                return null;

            var retval = new List<System.IO.DriveInfo> ();
            foreach (var kvp in drives) {
                try {
                    var dinfo = new System.IO.DriveInfo (kvp.Key);
                    if (dinfo.AvailableFreeSpace > kvp.Value)
                        continue;

                    retval.Add (dinfo);
                } catch {
                    #if DEBUG
                        throw;
                    #else
                        continue;
                    #endif
                }
            }

            if (retval.Count == 0)
                return null;

            return retval;
        }

        public static void ForEachQueryVariable (string query, Action<string> handler)
        {
            if (string.IsNullOrEmpty (query))
                return;
            if (handler == null)
                throw new ArgumentNullException (nameof (handler));

            foreach (var variable in query.Split (new char[]{ '&' })) {
                string trimmed = variable.SafeTrim ();
                if (string.IsNullOrEmpty (trimmed))
                    continue;
                
                handler (trimmed);
            }
        }

        public static bool QueryVariableEquals (string variable, string value)
        {
            variable = variable.SafeTrim ();
            bool nullValue = string.IsNullOrEmpty (value);
            if (string.IsNullOrEmpty (variable))
                return nullValue;

            int idx = variable.IndexOf ('=');
            if (idx < 0)
                return string.IsNullOrEmpty (value);

            return string.Compare (variable.Substring (idx + 1), nullValue ? string.Empty : value) == 0;
        }

        public static string GetDeepestExistingDir (string path)
        {
            string dir = path;
            while (!string.IsNullOrEmpty (dir) && !Directory.Exists (dir))
                dir = Path.GetDirectoryName (dir);

            if (string.IsNullOrEmpty (dir))
                return null;

            return dir;
        }

        public static IList<string> ReadCommaSeparatedList (string list, bool readOnly = true)
        {
            list = list.SafeTrim ();
            if (string.IsNullOrEmpty (list))
                return null;

            var ret = new List<string> ();
            foreach (var s in list.Split ((new char[] { ',' }))) {
                var trimmed = s.SafeTrim ();
                if (string.IsNullOrEmpty (trimmed))
                    continue;
                ret.Add (trimmed);
            }

            if (ret.Count == 0)
                return null;

            if (readOnly)
                return ret.AsReadOnly ();

            return ret;
        }
#endregion Public Methods
    }
}
