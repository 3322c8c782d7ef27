/*
 * Pairs a logger type and id with an untyped data payload.
 */
using System;

namespace Xamarin.Web.Installer
{
	public interface ILoggerData
	{
		Type LoggerType { get; set; }
		int LoggerId { get; set; }
		object Data { get; set; }
	}
}
