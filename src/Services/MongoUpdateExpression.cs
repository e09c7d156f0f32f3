/*
 * Builds a MongoDB update definition for an entity through chained calls, each replacing the held
 * definition with an extended one and returning the same object. The constructor pre-fills audit
 * fields from the current HTTP user and server local time, so every update carries them, and
 * callers read the result with GetUpdateDefinition.
 */
using DorleTor.Services.Abstractions;

using MongoDB.Bson;
using MongoDB.Driver;

using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Security.Claims;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Brostech;
namespace DorleTor.Services;

internal sealed class MongoUpdateExpression<T> : IUpdateExpression<T> where T : Entities.BaseEntity
{

	private readonly IHttpContextAccessor _accessor;

	private UpdateDefinition<T> _definition;

	public MongoUpdateExpression(IServiceProvider provider)
	{
		_accessor = provider.GetRequiredService<IHttpContextAccessor>();
		// Created fields are written only when an upsert inserts a document, while modified fields
		// are set on every update; GetUser runs here, so _accessor must be assigned first.
		_definition = Builders<T>.Update
				.SetOnInsert(x => x.CreatedDate, DateTime.Now)
				.SetOnInsert(x => x.CreatedBy, GetUser())
				.Set(x => x.LastModified, DateTime.Now)
				.Set(x => x.LastModifiedBy, GetUser());

	}

	public IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value)
	{
        _definition = _definition.Set(field, value);
		return this;
	}

	public IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value)
	{
		_definition = _definition.SetOnInsert(field, value);
		return this;
	}

	public IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value)
	{
		_definition = _definition.Inc(field, value);
		return this;
	}

    public IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
        _definition = _definition.AddToSet(field, value);
        return this;
    }

    public IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
        // Pull removes every array element equal to value.
        _definition = _definition.Pull(field, value);
        return this;
    }
    public UpdateDefinition<T> GetUpdateDefinition() => _definition;

    public MongoUpdateExpression<T> AutoID()
	{
		// The Id is generated now but applied only on insert, so an existing document keeps its
		// Id.
		_definition = _definition
					.SetOnInsert(x => x.Id, ObjectId.GenerateNewId().ToString());
		return this;
	}

	string GetUser()
	{
		var user = _accessor.HttpContext?.User;
		// A missing HTTP context or claim gives an empty string.
		return user?.FindFirstValue("preferred_username") ?? string.Empty;
	}

}
