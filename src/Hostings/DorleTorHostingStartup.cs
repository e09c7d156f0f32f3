/*
 * Registers an assembly hosting startup so the web host adds the DorleTor services, configured
 * from the host's configuration.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

[assembly: HostingStartup(typeof(DorleTor.Hostings.DorleTorHostingStartup))]

namespace DorleTor.Hostings;

internal class DorleTorHostingStartup : IHostingStartup
{
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureServices((context, services) =>
        {
            DorleTorUtils.ConfigureDorleTor(services, context.Configuration);
        });
    }
}
