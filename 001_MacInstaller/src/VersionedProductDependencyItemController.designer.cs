// WARNING
//
// This file has been generated automatically by Xamarin Studio to store outlets and
// actions made in the UI designer. If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
//
using Foundation;
using System.CodeDom.Compiler;

namespace MacInstaller
{
	[Register ("VersionedProductDependencyItem")]
	partial class VersionedProductDependencyItem
	{
	}

	[Register ("VersionedProductDependencyItemController")]
	partial class VersionedProductDependencyItemController
	{
		void ReleaseDesignerOutlets ()
		{
			if (Name != null) {
				Name.Dispose ();
				Name = null;
			}

			if (VersionLabel != null) {
				VersionLabel.Dispose ();
				VersionLabel = null;
			}

			if (Version != null) {
				Version.Dispose ();
				Version = null;
			}
		}
	}
}
