namespace Xamarin.Web.Installer
{
	public interface ILogger
	{
		LogErrorLevel TriggerLevel { get; set; }
		uint ID { get; set; }
		bool Quit { get; set; }
		void Enqueue (IErrorContext context);
	}
}
