// Stand-in of the macOS Foundation framework (plain replacement): URLs, the main bundle, errors and the main run loop.
using System;
using System.IO;

namespace Foundation
{
	public class NSUrl : NSObject
	{
		readonly string str;
		readonly Uri uri;

		public NSUrl (string urlString)
		{
			str = urlString ?? throw new ArgumentNullException (nameof (urlString));
			Uri.TryCreate (urlString, UriKind.Absolute, out uri);
		}

		// A file URL for a local path (relative to the current folder, as an empty one is).
		public NSUrl (string path, bool isDir) : this (FileUri (path, isDir)) { }

		static string FileUri (string path, bool isDir)
		{
			path = System.IO.Path.GetFullPath (path.Length == 0 ? "." : path);
			if (isDir && !path.EndsWith ("/", StringComparison.Ordinal))
				path += "/";
			return new Uri (path).AbsoluteUri;
		}

		// Null when the text is not a URL.
		public static NSUrl FromString (string s) => s != null && Uri.TryCreate (s, UriKind.Absolute, out _) ? new NSUrl (s) : null;
		public static NSUrl FromFilename (string path) => new NSUrl (path, Directory.Exists (path));

		public string AbsoluteString => uri != null ? str : null;
		public NSUrl AbsoluteUrl => this;
		public string Scheme => uri?.Scheme;
		public string Query => uri == null || uri.Query.Length == 0 ? null : uri.Query.Substring (1);

		// The unescaped path, without a trailing slash.
		public string Path {
			get {
				if (uri == null)
					return null;
				var p = Uri.UnescapeDataString (uri.AbsolutePath);
				return p.Length > 1 ? p.TrimEnd ('/') : p;
			}
		}

		internal Uri Uri => uri;

		public override string ToString () => str;
	}

	// The program's own folder (AppContext.BaseDirectory) plays the application bundle and its resources.
	public class NSBundle : NSObject
	{
		static readonly NSBundle main = new NSBundle (AppContext.BaseDirectory.TrimEnd ('/'));
		static readonly string [] imageTypes = { "", ".png", ".tiff", ".tif", ".jpg", ".jpeg", ".gif", ".icns", ".pdf" };

		NSBundle (string path) { BundlePath = path; }

		public static NSBundle MainBundle => main;

		public string BundlePath { get; }
		public string ResourcePath => BundlePath;
		public bool IsLoaded => true;

		public bool Load () => true;

		// Path of name[.type] in the resources (or their subdirectory), or null when there is no such file.
		public string PathForResource (string name, string ofType, string subpath = null)
		{
			if (string.IsNullOrEmpty (name))
				return null;
			var file = string.IsNullOrEmpty (ofType) ? name : name + "." + ofType.TrimStart ('.');
			var path = System.IO.Path.Combine (string.IsNullOrEmpty (subpath) ? ResourcePath : System.IO.Path.Combine (ResourcePath, subpath), file);
			return File.Exists (path) ? path : null;
		}

		// Path of an image of that name in the resources, trying the usual image file types.
		public string PathForImageResource (string name)
		{
			foreach (var type in imageTypes) {
				var path = PathForResource (name + type, null);
				if (path != null)
					return path;
			}
			return null;
		}
	}

	public enum NSUrlError : long
	{
		Unknown = -1,
		Cancelled = -999,
		BadURL = -1000,
		TimedOut = -1001,
		UnsupportedURL = -1002,
		CannotFindHost = -1003,
		CannotConnectToHost = -1004,
		NetworkConnectionLost = -1005,
		NotConnectedToInternet = -1009,
		FileDoesNotExist = -1100,
		CannotWriteToFile = -3003,
	}

	public class NSError : NSObject
	{
		internal const string NSUrlErrorDomain = "NSURLErrorDomain";

		readonly string description;

		public NSError () { }

		internal NSError (string domain, nint code, string description)
		{
			Domain = domain;
			Code = code;
			this.description = description;
		}

		public string Domain { get; }
		public nint Code { get; }
		public string LocalizedDescription => description ?? $"The operation couldn't be completed. ({Domain ?? "(null)"} error {Code}.)";
		public string LocalizedRecoverySuggestion => null;
		public string [] LocalizedRecoveryOptions => null;

		public override string ToString () => LocalizedDescription;
	}

	// The main thread's run loop; work sent to it runs on the main loop.
	public class NSRunLoop : NSObject
	{
		public static NSRunLoop Main { get; } = new NSRunLoop ();
	}
}
