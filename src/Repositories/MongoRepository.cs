using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading; 
using System.Threading.Tasks;
using DorleTor.Entities;
using DorleTor.Repositories.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;  
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace DorleTor.Repositories;

/// <summary>
/// T must derive from BaseEntity, because ReplaceOne matches on its Id and Code members.
/// </summary>
internal class MongoRepository<T> : IMongoRepository<T> where T : BaseEntity
{
    private readonly IMongoCollection<T> _collection;

    public MongoRepository(IServiceProvider provider)
    {
        // Throws InvalidOperationException at construction when no IMongoCollection<T> is
        // registered, so each entity type needs its own collection registration.
        _collection = provider.GetRequiredService<IMongoCollection<T>>();
    }

    /// <summary>
    /// Lấy thông tin collection
    /// </summary>
    /// <returns></returns>
    public IMongoCollection<T> GetCollection()
    {
        // Exposes the underlying collection for operations this class does not wrap. Calls made
        // through it bypass the options set here, such as AllowDiskUse.
        return _collection;
    }

    /// <summary>
    /// Lấy danh sách giá trị duy nhất cho field được yêu cầu
    /// </summary>
    /// <typeparam name="TField"></typeparam>
    /// <param name="field"></param>
    /// <returns></returns>
    public async Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        FilterDefinition<T> filter,
        CancellationToken cancellation = default)
    {
        // The whole distinct result is returned by the server as one reply, which must fit the
        // maximum BSON document size, and is then held in memory as a list.
        var data = await _collection.DistinctAsync(
            field: field,
            filter: filter,
            cancellationToken: cancellation
        );

        return await data.ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy danh sách giá trị duy nhất cho field được yêu cầu
    /// </summary>
    /// <typeparam name="TField"></typeparam>
    /// <param name="field"></param>
    /// <returns></returns>
    public async Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default)
    {
        // Same size limit as the other overload, because the distinct values come back in one
        // reply.
        var data = await _collection.DistinctAsync(
            field: field,
            filter: filter,
            cancellationToken: cancellation
        );

        return await data.ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy danh sách dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public async Task<List<T>> GetByExpression(
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort = null,
        CancellationToken cancellation = default)
    {
        return await CreateFluent(filter, sort)
            .ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy danh sách dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public async Task<List<T>> GetByExpression(
        FilterDefinition<T> filter,
        SortDefinition<T>? sort = null,
        CancellationToken cancellation = default)
    {
        return await CreateFluent(filter, sort)
            .ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy danh sách dữ liệu phân trang
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <param name="page"></param>
    /// <param name="quantity"></param>
    /// <returns></returns>
    public async Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort = null,
        CancellationToken cancellation = default)
    {
        // Page is 1-based, and pages 0 and 1 both return the first page. For example, page 3 with
        // quantity 20 skips 40 and returns up to 20. A quantity of 0 means no limit to the server,
        // so the whole remaining result comes back.
        return await CreateFluent(filter, sort)
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity)
            .ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy danh sách dữ liệu phân trang
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <param name="page"></param>
    /// <param name="quantity"></param>
    /// <returns></returns>
    public async Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        FilterDefinition<T> filter,
        SortDefinition<T>? sort = null,
        CancellationToken cancellation = default)
    {
        // Same paging rule as the expression overload: page 3 with quantity 20 skips 40, and
        // quantity 0 removes the limit.
        return await CreateFluent(filter, sort)
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity)
            .ToListAsync(cancellation);
    }

    /// <summary>
    /// Lấy thông tin
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public async Task<T> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, int position = 1, CancellationToken cancellation = default)
    {
        // Position is 1-based: position 3 skips 2 documents. The result is null when fewer than
        // position documents match, even though the return type is not marked nullable.
        return await CreateFluent(filter, sort)
            .Skip(position - 1).Limit(1).FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Lấy thông tin
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public async Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T>? sort = null, int position = 1, CancellationToken cancellation = default)
    {
        // Same 1-based position rule as the expression overload. The result is null when there is
        // no document at that position.
        return await CreateFluent(filter, sort)
            .Skip(position - 1).Limit(1).FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Lấy giá trị đếm
    /// </summary>
    /// <returns></returns>
    public async Task<long> Count(CancellationToken cancellation = default)
    {
        // This is an estimate taken from collection metadata, with no filter applied. It can
        // differ from an exact count, so use the filtered overloads when the number must be exact.
        return await _collection.EstimatedDocumentCountAsync(cancellationToken: cancellation);
    }

    /// <summary>
    /// Đếm số lượng bản ghi theo filter
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<long> Count(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default)
    {
        return await _collection.CountAsync(filter: filter, cancellationToken: cancellation);
    }


    /// <summary>
    /// Đếm số lượng bản ghi theo filter
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<long> Count(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default)
    {
        return await _collection.CountAsync(filter: filter, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpdateOne(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            cancellationToken: cancellation
        );
    }

    /// <summary>
    /// Cập nhật dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpdateOne(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            cancellationToken: cancellation
        );
    }

    /// <summary>
    /// Cập nhật hoặc ghi mới dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpsertOne(
        Expression<Func<T, bool>> filter, 
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        // When nothing matches, the server inserts one new document built from the equality fields
        // of the filter plus the update. A filter without equality fields inserts a document
        // carrying only the update's fields.
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            options: new UpdateOptions() { IsUpsert = true },
            cancellationToken: cancellation
        );
    }

    /// <summary>
    /// Cập nhật hoặc ghi mới dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpsertOne(
        FilterDefinition<T> filter, 
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        // Same upsert rule: with no match, the new document takes the equality fields of the
        // filter plus the update.
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            options: new UpdateOptions() { IsUpsert = true },
            cancellationToken: cancellation
        );
    }

    /// <summary>
    /// Cập nhật và trả ra đối tượng mẫu được cập nhật
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task<T> FindOneUpdate(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken cancellation = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>()
        {
            ReturnDocument = @return
        };
        // Only the first matching document is changed. The result is null when nothing matches.
        // ReturnDocument.Before returns the state prior to the update.
        return await _collection.FindOneAndUpdateAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật và trả ra đối tượng mẫu được cập nhật
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task<T> FindOneUpdate(
        FilterDefinition<T> filter, 
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken cancellation = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>()
        {
            ReturnDocument = @return
        };
        // Null when nothing matches. Only the first match is updated.
        return await _collection.FindOneAndUpdateAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật hoặc ghi dữ liệu và trả về kết quả thao tác
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <param name="return"></param>
    /// <returns></returns>
    public async Task<T> FindOneUpsert(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken cancellation = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>()
        {
            ReturnDocument = @return,
            IsUpsert = true
        };
        // With ReturnDocument.Before, a call that inserts a new document returns null, because
        // there was no prior document. With After, the inserted document is returned.
        return await _collection.FindOneAndUpdateAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật hoặc ghi dữ liệu và trả về kết quả thao tác
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <param name="return"></param>
    /// <returns></returns>
    public async Task<T> FindOneUpsert(
        FilterDefinition<T> filter, 
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken cancellation = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>()
        {
            ReturnDocument = @return,
            IsUpsert = true
        };
        // Same as the expression overload: Before yields null when the upsert inserted.
        return await _collection.FindOneAndUpdateAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }


    /// <summary>
    /// Xóa dữ liệu và trả về giá trị bị xóa
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<T> FindOneDelete(
        Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default)
    {
        // Deletes only the first match in server order, since no sort is given, and returns it.
        // The result is null when nothing matched.
        return await _collection.FindOneAndDeleteAsync(filter: filter, cancellationToken: cancellation);
    }

    /// <summary>
    /// Xóa dữ liệu và trả về giá trị bị xóa
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<T> FindOneDelete(
        FilterDefinition<T> filter,
        CancellationToken cancellation = default)
    {
        // Null when nothing matched. Only one document is removed.
        return await _collection.FindOneAndDeleteAsync(filter: filter, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật nhiều dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpdateMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        await _collection.UpdateManyAsync(filter: filter, update: update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật nhiều dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpdateMany(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        await _collection.UpdateManyAsync(filter: filter, update: update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật hoặc ghi mới từ nhiều dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpsertMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var options = new UpdateOptions() { IsUpsert = true };
        // With upsert on UpdateMany, every match is updated when any exist. When none exist,
        // exactly one document is inserted, not one per expected match.
        await _collection.UpdateManyAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }

    /// <summary>
    /// Cập nhật hoặc ghi mới từ nhiều dữ liệu
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="update"></param>
    /// <returns></returns>
    public async Task UpsertMany(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var options = new UpdateOptions() { IsUpsert = true };
        // Same rule: when nothing matches, one document is inserted; otherwise every match is
        // updated.
        await _collection.UpdateManyAsync(filter: filter, update: update, options: options, cancellationToken: cancellation);
    }

    /// <summary>
    /// Ghi mới vào cơ sở dữ liệu
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public async Task InsertOne(T entity, CancellationToken cancellation = default)
    {
        await _collection.InsertOneAsync(entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Ghi mới vào cơ sở dữ liệu
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    public async Task InsertMany(List<T> entities, CancellationToken cancellation = default)
    {
        await _collection.InsertManyAsync(entities, cancellationToken: cancellation);
    }

    /// <summary>
    /// Thay thế cũ bằng mới
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public async Task ReplaceOne(T entity, CancellationToken cancellation = default)
    {
        // The match is on Id with no upsert, so an entity whose Id is not stored writes nothing
        // and raises no error.
        var filter = Builders<T>.Filter.Eq(x => x.Id, entity.Id);
        await _collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Thay thế cũ bằng mới
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public async Task ReplaceOne(string code, T entity, CancellationToken cancellation = default)
    {
        // Only the first document with this Code is replaced. When none has it, nothing is
        // written.
        var filter = Builders<T>.Filter.Eq(x => x.Code, code);
        await _collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Hỗ trợ bulk write
    /// </summary>
    /// <param name="requests"></param>
    /// <returns></returns>
    public async Task BulkWrite(List<WriteModel<T>> requests, CancellationToken cancellation = default)
    {
        // The driver rejects an empty request list, so callers must not pass one.
        await _collection.BulkWriteAsync(requests, cancellationToken: cancellation);
    }

    /// <summary>
    /// Ghi dữ liệu theo bulk
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <param name="requests"></param>
    /// <param name="filter"></param>
    /// <param name="mapper"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    public async Task BulkUpsert<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default)
    {
        // Enumerable.Chunk throws ArgumentOutOfRangeException when size is below 1. An empty list
        // yields no chunks, so no request is sent, which avoids the driver's rejection of an empty
        // bulk write. For example, 2,500 items with size 1,000 make three round trips of 1,000,
        // 1,000 and 500.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            // For each element, mapper runs before filter. Both run when ToList enumerates, so an
            // exception in either stops the batch before anything in this chunk is written.
            var models = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                })
                .Select(
                    v => new UpdateOneModel<T>(filter.Invoke(v.element), v.update)
                    {
                        IsUpsert = true
                    }
                ).ToList();
            // Each chunk is a separate ordered bulk write with no transaction around the loop. If
            // one chunk fails, the chunks already written stay committed, and later chunks are
            // never sent.
            await _collection.BulkWriteAsync(models, cancellationToken: cancellation);
        }
    }

    /// <summary>
    /// Cập nhật dữ liệu theo bulk
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <param name="requests"></param>
    /// <param name="filter"></param>
    /// <param name="mapper"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    public async Task BulkUpdateOne<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default)
    {
        // Same chunking rules as BulkUpsert. An element whose filter matches nothing is skipped
        // silently, because IsUpsert is false.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            var models = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                })
                .Select(
                    v => new UpdateOneModel<T>(filter.Invoke(v.element), v.update)
                    {
                        IsUpsert = false
                    }
                ).ToList();
            await _collection.BulkWriteAsync(models, cancellationToken: cancellation);
        }
    }

    /// <summary>
    /// Cập nhật dữ liệu theo bulk
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <param name="requests"></param>
    /// <param name="filter"></param>
    /// <param name="mapper"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    public async Task BulkUpdateMany<TModel>(
        List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken cancellation = default)
    {
        // Each model updates every document its filter matches, so a single element can change
        // many records.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            var models = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                })
                .Select(
                    v => new UpdateManyModel<T>(filter.Invoke(v.element), v.update)
                    {
                        IsUpsert = false
                    }
                ).ToList();
            await _collection.BulkWriteAsync(models, cancellationToken: cancellation);
        }
    }

    /// <summary>
    /// Delete single record
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        await _collection.DeleteOneAsync(filter, cancellation);
    }

    /// <summary>
    /// Delete single record
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task DeleteOne(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        await _collection.DeleteOneAsync(filter, cancellation);
    }

    /// <summary>
    /// Delete multi record
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        await _collection.DeleteManyAsync(filter, cancellation);
    }

    /// <summary>
    /// Delete multi record
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task DeleteMany(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        await _collection.DeleteManyAsync(filter, cancellation);
    }

    /// <summary>
    /// Create index
    /// </summary>
    /// <param name="name"></param>
    /// <param name="definition"></param>
    /// <returns></returns>
    public async Task CreateIndex(
        string name,
        IndexKeysDefinition<T> definition,
        bool sparse = false,
        CancellationToken cancellation = default)
    {
        var options = new CreateIndexOptions()
        {
            Name = name,
            Sparse = sparse
        };
        // The sparse flag maps to Sparse: a sparse index leaves out documents that lack the indexed
        // field. Re-creating an index with the same name and keys does nothing, while the same
        // name with different keys makes the server reject the call.
        await _collection.Indexes.CreateOneAsync(new CreateIndexModel<T>(
            definition, options), cancellationToken: cancellation);
    }

    /// <summary>
    /// Create index
    /// </summary>
    /// <param name="definitions"></param>
    /// <returns></returns>
    public async Task CreateIndexes(
        List<(string, IndexKeysDefinition<T>)> definitions,
        CancellationToken cancellation = default)
    {
        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition) in definitions)
        {
            var options = new CreateIndexOptions()
            {
                Name = name,
                Sparse = false
            };
            // Indexes built by this overload are never sparse; use the overload with a flag to get
            // sparse indexes.
            models.Add(new CreateIndexModel<T>(definition, options));
        }
        await _collection.Indexes.CreateManyAsync(models, cancellationToken: cancellation);
    }

    /// <summary>
    /// Create index
    /// </summary>
    /// <param name="definitions"></param>
    /// <returns></returns>
    public async Task CreateIndexes(
        List<(string, IndexKeysDefinition<T>, bool)> definitions,
        CancellationToken cancellation = default)
    {
        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition, sparse) in definitions)
        {
            var options = new CreateIndexOptions()
            {
                Name = name,
                Sparse = sparse
            };
            models.Add(new CreateIndexModel<T>(definition, options));
        }
        // All indexes go to the server in one request, and each keeps its own sparse flag.
        await _collection.Indexes.CreateManyAsync(models, cancellationToken: cancellation);
    }

    #region Support method
    /// <summary>
    /// Hỗ trợ trả về Fluent
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    private IFindFluent<T, T> CreateFluent(
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort)
    {
        // AllowDiskUse lets the server spill a large sort to temporary files instead of failing
        // when it exceeds its in-memory sort limit.
        var data = _collection.Find(filter, new FindOptions { AllowDiskUse = true });
        // Sorting is applied only when a sort is given. Without one the server returns documents
        // in no guaranteed order, so paging and position reads are not stable between calls.
        if (sort != null) data.Sort(sort);
        return data;
    }

    /// <summary>
    /// Hỗ trợ trả về Fluent
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    private IFindFluent<T, T> CreateFluent(
        FilterDefinition<T> filter,
        SortDefinition<T>? sort)
    {
        var data = _collection.Find(filter, new FindOptions { AllowDiskUse = true });
        if (sort != null) data.Sort(sort);
        return data;
    }
    #endregion
}
