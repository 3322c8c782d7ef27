// Stand-in of the macOS Foundation framework (plain replacement): notifications as handed to delegates.
namespace Foundation
{
	public class NSNotification : NSObject
	{
		public NSNotification (string name, NSObject obj)
		{
			Name = name;
			Object = obj;
		}

		public string Name { get; }
		public NSObject Object { get; }
	}
}
