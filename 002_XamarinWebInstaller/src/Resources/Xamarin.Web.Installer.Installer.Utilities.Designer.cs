namespace Xamarin.Web.Installer.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Xamarin_Web_Installer_Installer_Utilities {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Xamarin_Web_Installer_Installer_Utilities() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Xamarin.Web.Installer.Resources.Xamarin.Web.Installer.Installer.Utilities", typeof(Xamarin_Web_Installer_Installer_Utilities).Assembly);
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

        internal static string CannotGetListFromResources {
            get {
                return ResourceManager.GetString("CannotGetListFromResources", resourceCulture);
            }
        }

        internal static string UnknownServerName {
            get {
                return ResourceManager.GetString("UnknownServerName", resourceCulture);
            }
        }

        internal static string UnknownWebExceptionReason {
            get {
                return ResourceManager.GetString("UnknownWebExceptionReason", resourceCulture);
            }
        }

        internal static string UnzipException {
            get {
                return ResourceManager.GetString("UnzipException", resourceCulture);
            }
        }

        internal static string UnzipNoArchive {
            get {
                return ResourceManager.GetString("UnzipNoArchive", resourceCulture);
            }
        }

        internal static string UnzipNoBaseDirectory {
            get {
                return ResourceManager.GetString("UnzipNoBaseDirectory", resourceCulture);
            }
        }

        internal static string WebException_CacheEntryNotFound {
            get {
                return ResourceManager.GetString("WebException_CacheEntryNotFound", resourceCulture);
            }
        }

        internal static string WebException_ConnectFailure {
            get {
                return ResourceManager.GetString("WebException_ConnectFailure", resourceCulture);
            }
        }

        internal static string WebException_ConnectionClosed {
            get {
                return ResourceManager.GetString("WebException_ConnectionClosed", resourceCulture);
            }
        }

        internal static string WebException_KeepAliveFailure {
            get {
                return ResourceManager.GetString("WebException_KeepAliveFailure", resourceCulture);
            }
        }

        internal static string WebException_MessageLengthLimitExceeded {
            get {
                return ResourceManager.GetString("WebException_MessageLengthLimitExceeded", resourceCulture);
            }
        }

        internal static string WebException_NameResolutionFailure {
            get {
                return ResourceManager.GetString("WebException_NameResolutionFailure", resourceCulture);
            }
        }

        internal static string WebException_Pending {
            get {
                return ResourceManager.GetString("WebException_Pending", resourceCulture);
            }
        }

        internal static string WebException_PipelineFailure {
            get {
                return ResourceManager.GetString("WebException_PipelineFailure", resourceCulture);
            }
        }

        internal static string WebException_ProtocolError {
            get {
                return ResourceManager.GetString("WebException_ProtocolError", resourceCulture);
            }
        }

        internal static string WebException_ProxyNameResolutionFailure {
            get {
                return ResourceManager.GetString("WebException_ProxyNameResolutionFailure", resourceCulture);
            }
        }

        internal static string WebException_ReceiveFailure {
            get {
                return ResourceManager.GetString("WebException_ReceiveFailure", resourceCulture);
            }
        }

        internal static string WebException_RequestCanceled {
            get {
                return ResourceManager.GetString("WebException_RequestCanceled", resourceCulture);
            }
        }

        internal static string WebException_RequestProhibitedByCachePolicy {
            get {
                return ResourceManager.GetString("WebException_RequestProhibitedByCachePolicy", resourceCulture);
            }
        }

        internal static string WebException_RequestProhibitedByProxy {
            get {
                return ResourceManager.GetString("WebException_RequestProhibitedByProxy", resourceCulture);
            }
        }

        internal static string WebException_SecureChannelFailure {
            get {
                return ResourceManager.GetString("WebException_SecureChannelFailure", resourceCulture);
            }
        }

        internal static string WebException_SendFailure {
            get {
                return ResourceManager.GetString("WebException_SendFailure", resourceCulture);
            }
        }

        internal static string WebException_ServerProtocolViolation {
            get {
                return ResourceManager.GetString("WebException_ServerProtocolViolation", resourceCulture);
            }
        }

        internal static string WebException_Success {
            get {
                return ResourceManager.GetString("WebException_Success", resourceCulture);
            }
        }

        internal static string WebException_Timeout {
            get {
                return ResourceManager.GetString("WebException_Timeout", resourceCulture);
            }
        }

        internal static string WebException_TrustFailure {
            get {
                return ResourceManager.GetString("WebException_TrustFailure", resourceCulture);
            }
        }

        internal static string WebException_UnknownError {
            get {
                return ResourceManager.GetString("WebException_UnknownError", resourceCulture);
            }
        }
    }
}
