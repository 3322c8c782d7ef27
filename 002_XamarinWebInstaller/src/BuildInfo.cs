/*
 * Static build-identification strings, set once when the class initializes, for code that reports
 * which build is running.
 */
namespace Xamarin.Web.Installer
{
    public static class BuildInfo
    {
        public static readonly string GitHash = "e70e28f525a31ca74c52e8c6111e8ee7a50894ed";
        public static readonly string GitBranch = "(HEAD detached at e70e28f5)";
        public static readonly string Date = "20/02/2019 20:56:30";
        public static readonly string Tag = "";

        public static readonly string Version = "4.0.2.291";
    }
}
