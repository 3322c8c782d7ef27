/*
 * A dynamic property bag. Setting any member name stores the value in a case-sensitive dictionary
 * created on first use, and reading a member returns its stored value or null if it was never set,
 * so member access never fails at run time.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;

namespace Xamarin.Web.Installer.Installer
{
	public class SoftwareItemState : DynamicObject
	{
		Dictionary<string, object> extraElements;

		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException ("binder");

			if (extraElements == null || extraElements.Count == 0 || !extraElements.TryGetValue (binder.Name, out result))
				result = null;

			return true;
		}

		public override bool TrySetMember (SetMemberBinder binder, object value)
		{
			if (binder == null)
				throw new ArgumentNullException ("binder");

			if (extraElements == null)
				extraElements = new Dictionary<string, object> (StringComparer.Ordinal);
			
			extraElements[binder.Name] = value;

			return true;
		}
	}
}
