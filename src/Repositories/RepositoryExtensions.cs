/*
 * Registers the open generic Mongo repository as a singleton, giving one instance per entity type.
 */
using DorleTor.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace DorleTor.Repositories;

internal static class RepositoryExtensions
{
	internal static void ConfigureDorleTorRepositories(this IServiceCollection services)
	{
		services.AddSingleton(typeof(IMongoRepository<>), typeof(MongoRepository<>));
	}
}
