// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Elastic.Apm.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brostech.Observer;

public static class ObserverExtensions
{
    /// <summary>
    /// Runs each request in an Elastic APM transaction, with the agent set from the "ElasticApm"
    /// settings.
    /// </summary>
    public static void ConfigureObserver(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<IStartupFilter>(_ => new ApmStartupFilter(configuration));
    }

    private sealed class ApmStartupFilter(IConfiguration configuration) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                app.UseElasticApm(configuration);
                next(app);
            };
        }
    }
}
