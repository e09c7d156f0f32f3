/*
 * Serilog enricher that copies the current Elastic APM transaction's trace id, transaction id and
 * parent id onto each event it processes. Each value falls back to an empty string when there is
 * no tracer or no current transaction, and existing properties with the same names are
 * overwritten.
 */
using Serilog.Core;
using Serilog.Events;
using System;
using Elastic.Apm;

namespace DorleTor.Enrichers
{
	/// <summary>
	/// An enricher for serilog that adds the current APM trace, transaction and parent ids to log events
	/// </summary>
	internal sealed class ScopeEnricher : ILogEventEnricher
    { 
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "TraceId", () =>
            {
                return Agent.Tracer?.CurrentTransaction?.TraceId ?? string.Empty;
            }));

            logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "TransactionId", () =>
			{
				return Agent.Tracer?.CurrentTransaction?.Id ?? string.Empty;
			}));

            logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "ParentId", () =>
            {
				return Agent.Tracer?.CurrentTransaction?.ParentId ?? string.Empty;
            }));
        }

        /// <summary>
        /// Evaluates the delegate immediately and lets the factory destructure object values into
        /// structured properties.
        /// </summary>
        private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object> func)
        {
	        return factory.CreateProperty(key, func.Invoke(), true);
        }
    }
}
