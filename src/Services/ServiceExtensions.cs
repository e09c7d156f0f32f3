/*
 * Scans the types of all loaded assemblies for concrete classes based on IBaseService and
 * registers each one as a singleton under each matching interface. The interfaces are collected
 * once, and every implementation is matched to the ones it is based on, plus its own closed
 * IBaseService interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Brostech;
using DorleTor.Services.Abstractions;

namespace DorleTor.Services
{
    internal static class ServiceExtensions
    {
        internal static void ConfigureDorleTorServices(this IServiceCollection services)
        {
            // Materialized once so that both queries below reuse a single assembly scan.
            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.DefinedTypes).ToList();

            var implementations = types.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x is { IsClass: true, IsAbstract: false });

            // The open generic definitions are excluded because they cannot be used as service
            // types for a concrete instance.
            var abstractions = types.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface && x != typeof(IBaseService<>) && x != typeof(IBaseService<,>)).ToList();

            foreach (var implementation in implementations)
            {
                // The closed IBaseService interfaces too, since the base controllers resolve them.
                var closed = implementation.ImplementedInterfaces.Where(x => x.IsConstructedGenericType && (x.GetGenericTypeDefinition() == typeof(IBaseService<>) || x.GetGenericTypeDefinition() == typeof(IBaseService<,>)));
                RegisterServices(services, implementation, abstractions.Where(x => implementation.IsBasedOn(x)).Concat(closed.Select(x => x.GetTypeInfo())));
            }
        }

        private static void RegisterServices(IServiceCollection services, Type implementation, IEnumerable<TypeInfo> abstractions)
        {
            foreach (var abstraction in abstractions)
            {
                // Each interface gets its own factory, so a class registered under two interfaces
                // yields two separate singleton instances rather than one shared instance.
                services.AddSingleton(abstraction, (provider) =>
                {
                    return ActivatorUtilities.CreateInstance(provider, implementation);
                });
            }
        }
    }
}
