/*
 * Three exception types that each take an NSError's localized description as their message;
 * because the types are distinct, catch clauses can handle the three download failure kinds
 * separately.
 */
using System;

using AppKit;
using Foundation;
using IO = System.IO;
using ObjCRuntime;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
    public class NoInternetConnectionException : Exception
    {
        public NoInternetConnectionException(NSError error) : base(error.LocalizedDescription)
        { }
    }

    public class RequestTimeoutException : Exception
    {
        public RequestTimeoutException(NSError error) : base(error.LocalizedDescription)
        { }
    }

    public class BadFileDescriptorException : Exception
    {
        public BadFileDescriptorException(NSError error) : base(error.LocalizedDescription)
        { }
    }
}
