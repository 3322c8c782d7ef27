namespace Xamarin.Web.Installer.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Xamarin_Web_Installer_DownloadService {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Xamarin_Web_Installer_DownloadService() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Web.Installer.Resources.Xamarin.Web.Installer.DownloadService", typeof(Xamarin_Web_Installer_DownloadService).Assembly);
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

        internal static string Error_Downloading {
            get {
                return ResourceManager.GetString("Error_Downloading", resourceCulture);
            }
        }

        internal static string Error_DownloadingFromServer {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServer", resourceCulture);
            }
        }

        internal static string Error_DownloadingFromServerDetail {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerDetail", resourceCulture);
            }
        }

        internal static string Error_DownloadingFromServerDetailWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerDetailWithReason", resourceCulture);
            }
        }

        internal static string Error_DownloadingFromServerWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerWithReason", resourceCulture);
            }
        }

        internal static string Error_DownloadingWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingWithReason", resourceCulture);
            }
        }

        internal static string Error_ItemDone {
            get {
                return ResourceManager.GetString("Error_ItemDone", resourceCulture);
            }
        }
    }
}
