/*
 * Declares the public service contract over entities: queries, counts, paged fetches wrapped in
 * FetchResult, text search paging, writes, bulk operations, publishing by code, index setup and
 * code generation. Its signatures use only LINQ expressions and the two builder interfaces
 * declared at the end, so no MongoDB driver type appears here. The service's own
 * CreateSortExpression and CreateUpdateExpression return those builders, which callers chain and
 * then pass back into its methods. A second interface adds view-returning variants whose TView
 * must derive from TEntity, so filters and sorts written against the entity type still apply.
 */
using DorleTor.Entities;
using DorleTor.Entities.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorleTor.Services.Abstractions;

public interface IBaseService<TEntity>
    where TEntity : IEntity
{
    /// <summary>
    /// The returned builder is chained through Ascending and Descending, then passed as the sort
    /// argument of the query methods.
    /// </summary>
    ISortExpression<TEntity> CreateSortExpression();
    IUpdateExpression<TEntity> CreateUpdateExpression();
    /// <summary>
    /// Builds a predicate over TEntity from one string, which can then be passed to any filter
    /// parameter below.
    /// </summary>
    Expression<Func<TEntity, bool>> GetFilterExpression(string value);
    Task<TEntity> GetByIdOrCode(
        string value,
        CancellationToken cancellation = default
    );
    Task<List<TEntity>> GetByExpression(
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Same as GetPagingByExpression apart from the extra text string between quantity and the
    /// filter.
    /// </summary>
    Task<FetchResult<TEntity>> SearchPagingByExpression(
        int page,
        int quantity,
        string text,
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Wraps the page in a FetchResult, where the repository's paging returns a bare list.
    /// </summary>
    Task<FetchResult<TEntity>> GetPagingByExpression(
        int page,
        int quantity,
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Position defaults to 1, matching the repository's single-document query.
    /// </summary>
    Task<TEntity> GetSingleByExpression(
         Expression<Func<TEntity, bool>> filter,
         ISortExpression<TEntity> sort = null,
         int position = 1,
         CancellationToken cancellation = default
     );
    /// <summary>
    /// Counts by a code string. The overload below takes a predicate instead.
    /// </summary>
    Task<long> Count(
        string code,
        CancellationToken cancellation = default
    );
    Task<long> Count(
        Expression<Func<TEntity, bool>> filter,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Takes the filter first and the field as a LINQ selector. The repository's Distinct uses the
    /// reverse order and a driver FieldDefinition.
    /// </summary>
    Task<List<TResponse>> Distinct<TResponse>(
        Expression<Func<TEntity, bool>> filter,
        Expression<Func<TEntity, TResponse>> field,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// CreateAsync and UpdateAsync give their CancellationToken no default, so callers must pass
    /// one. Every other method here makes it optional.
    /// </summary>
    Task<TEntity> CreateAsync(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation
    );
    Task<TEntity> UpdateAsync(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation
    );
    Task InsertOne(
        TEntity entity,
        CancellationToken cancellation = default
    );
    Task InsertMany(
        List<TEntity> entities,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The repository takes a ReturnDocument argument, while the service puts the choice in the
    /// method name, with Before and After variants for both update and upsert.
    /// </summary>
    Task<TEntity> FindOneBeforeUpdate(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    Task<TEntity> FindOneAfterUpdate(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    Task<TEntity> FindOneBeforeUpsert(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    Task<TEntity> FindOneAfterUpsert(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    Task<TEntity> FindOneDelete(
        Expression<Func<TEntity, bool>> filter,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// There is a single overload here, taking the entity alone.
    /// </summary>
    Task ReplaceOne(
        TEntity value,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The mapper returns the service's IUpdateExpression rather than the driver UpdateDefinition
    /// used by the repository's bulk methods.
    /// </summary>
    Task BulkUpsert<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<TEntity, bool>>> filter,
        Func<TModel, IUpdateExpression<TEntity>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    Task BulkUpdateOne<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<TEntity, bool>>> filter,
        Func<TModel, IUpdateExpression<TEntity>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    Task BulkUpdateMany<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<TEntity, bool>>> filter,
        Func<TModel, IUpdateExpression<TEntity>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    Task DeleteOne(
        Expression<Func<TEntity, bool>> filter,
        CancellationToken cancellation = default
    );
    Task DeleteMany(
        Expression<Func<TEntity, bool>> filter,
        CancellationToken cancellation = default
    );
    Task UpdateOne(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    Task UpdateMany(
        Expression<Func<TEntity, bool>> filter,
        IUpdateExpression<TEntity> update,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Published and Unpublished both take a code string and return a TEntity.
    /// </summary>
    Task<TEntity> Published(
        string code,
        CancellationToken cancellation = default
    );
    Task<TEntity> Unpublished(
        string code,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Takes no index definitions, unlike the repository overloads, which take explicit lists.
    /// </summary>
    Task CreateIndexes(
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Takes the entity and an increment that defaults to 1, and returns the code as a string.
    /// </summary>
    Task<string> GenerateCode(
        TEntity value,
        int increment = 1,
        CancellationToken cancellation = default
    );
}

/// <summary>
/// TView must derive from TEntity, so every filter and sort below is written against TEntity while
/// results come back as TView.
/// </summary>
public interface IBaseService<TEntity, TView> : IBaseService<TEntity>
    where TEntity : IEntity
    where TView : TEntity
{
    Task<TView> GetViewByIdOrCode(
        string value,
        CancellationToken cancellation = default
    );
    Task<List<TView>> GetViewByExpression(
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Returns an IAsyncEnumerable, which callers read with await foreach one item at a time
    /// instead of receiving a whole list.
    /// </summary>
    IAsyncEnumerable<TView> GetAsyncViewByExpression(
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    Task<FetchResult<TView>> SearchViewPagingByExpression(
        int page,
        int quantity,
        string text,
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    Task<FetchResult<TView>> GetViewPagingByExpression(
        int page,
        int quantity,
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        CancellationToken cancellation = default
    );
    Task<TView> GetSingleViewByExpression(
        Expression<Func<TEntity, bool>> filter,
        ISortExpression<TEntity> sort = null,
        int position = 1,
        CancellationToken cancellation = default
    );
}

/// <summary>
/// Each call returns the builder so calls can be chained. The selector returns object, so a field
/// of any type fits, with value types boxed.
/// </summary>
public interface ISortExpression<T>
    where T : IEntity
{
    ISortExpression<T> Ascending(
        Expression<Func<T, object>> field
    );
    ISortExpression<T> Descending(
        Expression<Func<T, object>> field
    );
}

public interface IUpdateExpression<T>
    where T : IEntity
{
    /// <summary>
    /// Every method returns the builder, so several operations can be chained before the update is
    /// passed to a service method.
    /// </summary>
    IUpdateExpression<T> Set<TField>(
        Expression<Func<T, TField>> field,
        TField value
    );
    IUpdateExpression<T> SetOnInsert<TField>(
        Expression<Func<T, TField>> field,
        TField value
    );
    /// <summary>
    /// The increment value has the same type as the field it changes.
    /// </summary>
    IUpdateExpression<T> Inc<TField>(
        Expression<Func<T, TField>> field,
        TField value
    );
    /// <summary>
    /// The field selects a collection of TField, and the value is a single element of it.
    /// </summary>
    IUpdateExpression<T> AddToSet<TField>(
        Expression<Func<T, IEnumerable<TField>>> field,
        TField value
    );
    /// <summary>
    /// Mirrors AddToSet: a collection field and a single element value.
    /// </summary>
    IUpdateExpression<T> RemoveFromSet<TField>(
        Expression<Func<T, IEnumerable<TField>>> field,
        TField value
    );
}
