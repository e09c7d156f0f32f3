// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Context;
using Serilog.Core;

namespace Brostech.Logging.Filters;

/// <summary>
/// Puts, first in the pipeline, a middleware that enriches every event logged during a request with
/// the log enrichers of that request's scope.
/// </summary>
internal sealed class LogContextStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        return app =>
        {
            app.Use(async (context, request) =>
            {
                using (LogContext.Push(context.RequestServices.GetServices<ILogEventEnricher>().ToArray()))
                {
                    await request();
                }
            });
            next(app);
        };
    }
}
