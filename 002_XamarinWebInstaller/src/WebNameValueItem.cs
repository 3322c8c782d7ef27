/*
 * A plain settable pair of name and value strings.
 */
namespace Xamarin.Web.Installer
{
    public class WebNameValueItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
