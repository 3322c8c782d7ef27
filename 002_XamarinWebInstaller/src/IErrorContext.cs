/*
 * A log entry: severity level, logger data, a payload string, a flag for whether that string is a
 * file path, and an exception.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public interface IErrorContext
	{
		LogErrorLevel Level { get; set; }
		List <ILoggerData> LoggerData { get; set; }
		string Data { get; set; }
		bool DataIsFilePath { get; set; }
		Exception Exception { get; set; }
	}
}
