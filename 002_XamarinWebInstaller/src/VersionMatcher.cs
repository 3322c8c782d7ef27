/*
 * Holds a list of version rules, each an operation paired with a version, and tests a candidate
 * version against them. Rules are added through Add or its named shortcuts, and Matches returns
 * true as soon as any single rule holds, so the rules combine as a union rather than as a range.
 * Stored and tested versions both pass through CloneFillWithZeros before they are compared.
 */
using System;
using System.Collections.Generic;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{

	public class VersionMatcher
	{
		/// <summary>
		/// Created on the first Add and null until then; HasOperations and Matches treat null the
		/// same as an empty list.
		/// </summary>
		List<Tuple<Version, VersionMatcherOperation>> versions;

		public bool HasOperations {
			get {
				return versions != null && versions.Count > 0;
			}
		}

		/// <summary>
		/// A null version is ignored and adds no rule.
		/// </summary>
		public void Add (VersionMatcherOperation operation, Version v)
		{
			if (v == null)
				return;

			var version = v.CloneFillWithZeros();

			if (versions == null)
				versions = new List<Tuple<Version, VersionMatcherOperation>> ();

			versions.Add (new Tuple<Version, VersionMatcherOperation > (version, operation));
		}

		public void LessThan(Version v)
		{
			Add (VersionMatcherOperation.LessThan, v);
		}

		public void LessOrEqual(Version v)
		{
			Add (VersionMatcherOperation.LessOrEqual, v);
		}

		public void Equal(Version v)
		{
			Add (VersionMatcherOperation.Equal, v);
		}

		public void GreaterOrEqual(Version v)
		{
			Add (VersionMatcherOperation.GreaterOrEqual, v);
		}

		public void Greater(Version v)
		{
			Add (VersionMatcherOperation.Greater, v);
		}

		public void Not(Version v)
		{
			Add (VersionMatcherOperation.Not, v);
		}

		/// <summary>
		/// A null test version or an empty rule list returns false. Example: with
		/// GreaterOrEqual(2.0) and LessThan(1.0), 1.5 satisfies neither rule and returns false,
		/// while 0.5 satisfies LessThan and returns true; with GreaterOrEqual(2.0) and
		/// LessThan(3.0), every version satisfies at least one rule.
		/// </summary>
		public bool Matches (Version testVersion) 
		{
			if (testVersion == null || versions == null || versions.Count == 0)
				return false;

			var version = testVersion.CloneFillWithZeros ();

			foreach (var versionPair in versions)
			{
				switch (versionPair.Item2)
				{
					case VersionMatcherOperation.LessThan:
						if (version < versionPair.Item1)
							return true;
						break;
					case VersionMatcherOperation.LessOrEqual:
						if (version <= versionPair.Item1)
							return true;
						break;
					case VersionMatcherOperation.Equal:
						if (version == versionPair.Item1)
							return true;
						break;
					case VersionMatcherOperation.GreaterOrEqual:
						if (version >= versionPair.Item1)
							return true;
						break;
					case VersionMatcherOperation.Greater:
						if (version > versionPair.Item1)
							return true;
						break;
					case VersionMatcherOperation.Not:
						if (version != versionPair.Item1)
							return true;
						break;
					default:
						throw new InvalidOperationException ("Unknown version comparison operation.");
				}
			}

			return false;
		}
	}
}
