/*
 * Serilog enricher that always overwrites DorleTorLogLevel with a short lowercase level name. It
 * adds a RequestStartTime timestamp only when the event does not already have one.
 */
using System;
using Serilog.Core;
using Serilog.Events;

namespace DorleTor.Logging.Enrichers;

public class DorleTorLogLevelEnricher : ILogEventEnricher
{
	public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
	{
		logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "DorleTorLogLevel", () =>
		{
			return GetLevelDesc(logEvent.Level);
		}));
		
		logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "RequestStartTime", () =>
		{
			// Uses the local clock at enrichment time, not the event's own timestamp.
			return DateTime.Now.ToString("MMM dd, yyyy @ HH:mm:ss.fff"); 
		}));
	}

	private static string GetLevelDesc(LogEventLevel level)
	{
		// Fatal and Error both map to "error"; any undefined enum value throws.
		return level switch
		{
			LogEventLevel.Debug => "debug",
			LogEventLevel.Fatal => "error",
			LogEventLevel.Error => "error",
			LogEventLevel.Information => "info",
			LogEventLevel.Warning => "warn",
			LogEventLevel.Verbose => "trace",
			_ => throw new ArgumentOutOfRangeException(nameof(level), level, null)
		};
	}

	private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object> func)
	{
		return factory.CreateProperty(key, func.Invoke(), true);
	}
}
