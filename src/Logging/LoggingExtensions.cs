/*
 * Wires the DorleTor logging services into dependency injection and adds a case-insensitive
 * request header lookup.
 */
using System.Linq;
using DorleTor.Enrichers;
using DorleTor.Logging.Enrichers;
using DorleTor.Logging.Services;
using Brostech.Logging.Services.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;

namespace DorleTor.Logging;

internal static class LoggingExtensions
{
	internal static void ConfigureDorleTorLogging(this IServiceCollection services)
	{
		services.AddSingleton<ISerilogTemplateService, DorleTorSerilogTemplateService>();
		services.AddSingleton<IAspNetCoreTransformService, DorleTorAspNetCoreTransformService>();
		// Both enrichers are scoped, so each scope resolves its own instances.
		services.AddScoped<ILogEventEnricher, DorleTorRequestEnricher>();
		services.AddScoped<ILogEventEnricher, DorleTorLogLevelEnricher>();
	}

	internal static string GetHeader(this HttpContext context, string name)
	{
		// When no header matches, the default pair's Value is empty, so the result is an empty
		// string.
		return context.Request.Headers.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString();
	}
}
