/*
 * Logger contract: error contexts go in through Enqueue, and the logger exposes its worker thread.
 */
namespace Xamarin.Web.Installer
{
	public interface ILogger
	{
		LogErrorLevel TriggerLevel { get; set; }
		uint ID { get; set; }
		bool Quit { get; set; }
		System.Threading.Thread WorkerThread { get; }
		void Enqueue (IErrorContext context);
	}
}
