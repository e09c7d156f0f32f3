// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brostech;

public static class BrostechExtensions
{
    /// <summary>
    /// The base host setup that every service built on Brostech shares.
    /// </summary>
    public static void ConfigureBrostech(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
    }
}
