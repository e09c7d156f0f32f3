/*
 * Declares an internal data access contract for one entity type over a MongoDB collection, usable
 * only inside its own assembly. Many operations come in pairs: one overload takes a LINQ predicate
 * and the other a driver FilterDefinition, so callers can use either form. Reads return lists,
 * single documents, distinct values or counts. Writes cover single and multi document updates,
 * upserts, inserts, replacement, deletion and per-record bulk writes, with index creation
 * alongside. Every Task-returning method takes an optional CancellationToken.
 */
using DorleTor.Entities.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorleTor.Repositories.Abstractions;

/// <summary>
/// T is constrained to IEntity, so the repository works only with types that expose the shared
/// entity members.
/// </summary>
internal interface IMongoRepository<T>
    where T : IEntity
{
    /// <summary>
    /// Hands out the underlying IMongoCollection&lt;T&gt; itself, so a caller can issue driver
    /// calls beyond this contract.
    /// </summary>
    IMongoCollection<T> GetCollection();
    /// <summary>
    /// Returns the values of one field, typed TField, from the documents that match the filter.
    /// </summary>
    Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        FilterDefinition<T> filter,
        CancellationToken cancellation = default
    );
    Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default
    );
    Task<List<T>> GetByExpression(
        Expression<Func<T, bool>> filter,
        SortDefinition<T> sort = null,
        CancellationToken cancellation = default
    );
    Task<List<T>> GetByExpression(
        FilterDefinition<T> filter,
        SortDefinition<T> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Both paging overloads take page and quantity first, then the filter and the optional sort.
    /// </summary>
    Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        Expression<Func<T, bool>> filter,
        SortDefinition<T> sort = null,
        CancellationToken cancellation = default
    );
    Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        FilterDefinition<T> filter,
        SortDefinition<T> sort = null,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The position argument, which defaults to 1, picks one document from the sorted matches.
    /// </summary>
    Task<T> GetSingleByExpression(
        Expression<Func<T, bool>> filter,
        SortDefinition<T> sort = null,
        int position = 1,
        CancellationToken cancellation = default
    );
    Task<T> GetSingleByExpression(
        FilterDefinition<T> filter,
        SortDefinition<T> sort = null,
        int position = 1,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// This overload takes no filter at all, unlike the two Count overloads that follow it.
    /// </summary>
    Task<long> Count(
        CancellationToken cancellation = default
    );
    Task<long> Count(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default
    );
    Task<long> Count(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default
    );
    Task UpdateOne(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    Task UpdateOne(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Shares UpdateOne's parameters. Under MongoDB upsert semantics, a new document is inserted
    /// when the filter matches nothing.
    /// </summary>
    Task UpsertOne(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    Task UpsertOne(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The driver's ReturnDocument defaults to After, which returns the document as it is after the
    /// update. Passing Before returns its prior state instead.
    /// </summary>
    Task<T> FindOneUpdate(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument returnDocument = ReturnDocument.After,
        CancellationToken cancellation = default
    );
    Task<T> FindOneUpdate(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        ReturnDocument returnDocument = ReturnDocument.After,
        CancellationToken cancellation = default
    );
    Task<T> FindOneUpsert(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument returnDocument = ReturnDocument.After,
        CancellationToken cancellation = default
    );
    Task<T> FindOneUpsert(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        ReturnDocument returnDocument = ReturnDocument.After,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Returns the removed document rather than a delete count.
    /// </summary>
    Task<T> FindOneDelete(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default
    );
    Task<T> FindOneDelete(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default
    );
    Task UpdateMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    Task UpdateMany(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Multi-document upsert with the same parameter shape as UpdateMany.
    /// </summary>
    Task UpsertMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    Task UpsertMany(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Insert methods take entities directly and have no filter or update definition.
    /// </summary>
    Task InsertOne(
        T entity,
        CancellationToken cancellation = default
    );
    Task InsertMany(
        List<T> entities,
        CancellationToken cancellation = default
    );
    Task ReplaceOne(
        T entity,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Adds a code string next to the entity, while the overload above takes the entity alone.
    /// </summary>
    Task ReplaceOne(
        string code,
        T entity,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Takes prebuilt driver WriteModel requests, so one call can mix kinds of operation.
    /// </summary>
    Task BulkWrite(
        List<WriteModel<T>> requests,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The filter function turns each TModel into a predicate and the mapper function turns it into
    /// an update, so callers pass their own records instead of building WriteModel objects. Size is
    /// a plain int that each bulk method takes.
    /// </summary>
    Task BulkUpsert<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Same per-record filter and mapper shape as BulkUpsert, for single-document updates.
    /// </summary>
    Task BulkUpdateOne<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Same shape again, for updates that may touch many documents per record.
    /// </summary>
    Task BulkUpdateMany<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default
    );
    Task DeleteOne(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default
    );
    Task DeleteOne(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default
    );
    Task DeleteMany(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default
    );
    Task DeleteMany(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// The sparse flag builds an index that leaves out documents lacking the indexed field.
    /// </summary>
    Task CreateIndex(
        string name,
        IndexKeysDefinition<T> definition,
        bool sparse = false,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Each tuple pairs an index name with its key definition. This overload has no sparse flag.
    /// </summary>
    Task CreateIndexes(
        List<(string name, IndexKeysDefinition<T> definition)> definitions,
        CancellationToken cancellation = default
    );
    /// <summary>
    /// Like the overload above, but each tuple also carries its own sparse flag.
    /// </summary>
    Task CreateIndexes(
        List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions,
        CancellationToken cancellation = default
    );
}
