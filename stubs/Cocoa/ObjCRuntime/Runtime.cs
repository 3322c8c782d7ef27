// Stand-in of the macOS ObjCRuntime namespace (plain replacement): selectors are plain names.
namespace ObjCRuntime
{
	public static class Runtime
	{
	}

	// A method name such as "OnContinueClicked:", matched against [Action]/[Export] selectors.
	public class Selector
	{
		public Selector (string name) { Name = name; }

		public string Name { get; }

		public override string ToString () => Name;
		public override bool Equals (object obj) => obj is Selector s && s.Name == Name;
		public override int GetHashCode () => Name?.GetHashCode () ?? 0;
	}
}
