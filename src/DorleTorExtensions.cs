/*
 * Two extension-method entry points hand a service collection and its configuration to
 * DorleTorUtils.ConfigureDorleTor, so either an IServiceCollection or a WebApplicationBuilder can
 * start setup.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver.Core.Extensions.DiagnosticSources;

namespace DorleTor
{
    public static class DorleTorExtensions
    {
        public static void ConfigureDorleTor(this IServiceCollection services, IConfiguration configuration)
        {
            DorleTorUtils.ConfigureDorleTor(services, configuration);
        }

        public static void ConfigureDorleTor(this WebApplicationBuilder builder)
        {
            // Takes both Services and Configuration from the builder, so the caller passes nothing
            // else.
            DorleTorUtils.ConfigureDorleTor(builder.Services, builder.Configuration);
        }
    }
}
