// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Brostech.Logging.Filters;
using Brostech.Logging.Services.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Templates;

namespace Brostech;

public static class BrostechExtensions
{
    /// <summary>
    /// The base host setup that every service built on Brostech shares: the host's logging goes
    /// through Serilog, each event as the template of ISerilogTemplateService, enriched during a
    /// request by that request's enrichers; each MessageResponse result passes through
    /// IAspNetCoreTransformService.
    /// </summary>
    public static void ConfigureBrostech(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();

        services.AddSerilog((provider, logger) => logger
            .Enrich.FromLogContext()
            .WriteTo.Console(new ExpressionTemplate(provider.GetRequiredService<ISerilogTemplateService>().GetTemplate())));
        services.AddTransient<IStartupFilter, LogContextStartupFilter>();

        services.Configure<MvcOptions>(options => options.Filters.Add<TransformResultFilter>());
    }
}
