namespace Xamarin.Web.Installer.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Xamarin_Web_Installer_Installer_AndroidSoftwareItem {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Xamarin_Web_Installer_Installer_AndroidSoftwareItem() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Web.Installer.Resources.Xamarin.Web.Installer.Installer.AndroidSoftwareItem", typeof(Xamarin_Web_Installer_Installer_AndroidSoftwareItem).Assembly);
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

        internal static string AVDCreationFailed {
            get {
                return ResourceManager.GetString("AVDCreationFailed", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadAPIs {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadAPIs", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadAddons {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadAddons", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadBuildTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadBuildTools", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadNDK {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadNDK", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadPlatformTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadPlatformTools", resourceCulture);
            }
        }

        internal static string AdditionalInfo_DownloadTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadTools", resourceCulture);
            }
        }

        internal static string AdditionalInfo_LinkTitle {
            get {
                return ResourceManager.GetString("AdditionalInfo_LinkTitle", resourceCulture);
            }
        }

        internal static string AdditionalInfo_Title {
            get {
                return ResourceManager.GetString("AdditionalInfo_Title", resourceCulture);
            }
        }

        internal static string AdditionalInfo_UpdateAVDS {
            get {
                return ResourceManager.GetString("AdditionalInfo_UpdateAVDS", resourceCulture);
            }
        }

        internal static string AndroidInstallFailed {
            get {
                return ResourceManager.GetString("AndroidInstallFailed", resourceCulture);
            }
        }

        internal static string CouldNotGetComponentList {
            get {
                return ResourceManager.GetString("CouldNotGetComponentList", resourceCulture);
            }
        }

        internal static string SDImageCreationFailed {
            get {
                return ResourceManager.GetString("SDImageCreationFailed", resourceCulture);
            }
        }

        internal static string Status_CreatingAVD {
            get {
                return ResourceManager.GetString("Status_CreatingAVD", resourceCulture);
            }
        }

        internal static string Status_Installing {
            get {
                return ResourceManager.GetString("Status_Installing", resourceCulture);
            }
        }
    }
}
