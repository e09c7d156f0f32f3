/*
 * Registers the app's dependencies in one call: shared library and observer setup read from
 * configuration, then a scoped log enricher, logging, repositories and services.
 */
using Brostech;
using Brostech.Observer;
using DorleTor.Enrichers;
using DorleTor.Logging;
using DorleTor.Repositories;
using DorleTor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;

namespace DorleTor
{
    internal static class DorleTorUtils
    {
        internal static void ConfigureDorleTor(IServiceCollection services, IConfiguration configuration)
        {
            services.ConfigureBrostech(configuration);
            services.ConfigureObserver(configuration);

            // enrichers
            services.AddScoped<ILogEventEnricher, ScopeEnricher>();

            // configure logger
            services.ConfigureDorleTorLogging();

            // repositories
            services.ConfigureDorleTorRepositories();

            // services
            services.ConfigureDorleTorServices();
        }
    }
}
