/*
 * Property bag implementing IErrorContext that holds an error's level, logger data, data text or
 * file path, and exception.
 */
using System;
using System.Collections.Generic;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	sealed class InternalErrorContext : IErrorContext
	{
		public LogErrorLevel Level { get; set; }
		public List <ILoggerData> LoggerData { get; set; }
		public string Data { get; set; }
		public bool DataIsFilePath { get; set; }
		public Exception Exception { get; set; }
	}
}
