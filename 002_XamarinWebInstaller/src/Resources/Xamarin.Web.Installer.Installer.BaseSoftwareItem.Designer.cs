namespace Xamarin.Web.Installer.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Xamarin_Web_Installer_Installer_BaseSoftwareItem {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Xamarin_Web_Installer_Installer_BaseSoftwareItem() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Web.Installer.Resources.Xamarin.Web.Installer.Installer.BaseSoftwareItem", typeof(Xamarin_Web_Installer_Installer_BaseSoftwareItem).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string DownloadFailedException {
            get {
                return ResourceManager.GetString("DownloadFailedException", resourceCulture);
            }
        }

        internal static string DownloadFailedNoFiles {
            get {
                return ResourceManager.GetString("DownloadFailedNoFiles", resourceCulture);
            }
        }

        internal static string NoDownloadItem {
            get {
                return ResourceManager.GetString("NoDownloadItem", resourceCulture);
            }
        }

        internal static string WaitingForDownloadToFinish {
            get {
                return ResourceManager.GetString("WaitingForDownloadToFinish", resourceCulture);
            }
        }

        internal static string WaitingForDownloadToFinishRetry {
            get {
                return ResourceManager.GetString("WaitingForDownloadToFinishRetry", resourceCulture);
            }
        }
    }
}
