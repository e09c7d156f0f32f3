// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brostech.Observer;

public static class ObserverExtensions
{
    /// <summary>
    /// Request tracing for the host.
    /// </summary>
    public static void ConfigureObserver(this IServiceCollection services, IConfiguration configuration)
    {
    }
}
