/*
 * Generic MongoDB-backed service that turns the service-level filter, sort and update abstractions
 * into driver definitions and passes them to an IMongoRepository for the entity type. Sort and
 * update arguments must be the Mongo implementations created by CreateSortExpression and
 * CreateUpdateExpression; any other implementation raises CaughtException with the overridable
 * error code and message. Inserts and CreateAsync give entities without a code a value, either a
 * new Guid string or a generated code. Generated codes come from GenerateCode, which increments a
 * per-tag, per-prefix counter document in the CodeGenerate collection and then formats it through
 * the virtual PrefixCode, Coding and Tag hooks.
 */
using Brostech;
using Brostech.Exceptions;
using DorleTor.Entities;
using DorleTor.Repositories.Abstractions;
using DorleTor.Services.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Linq.Expressions;
using Brostech.Observer;

namespace DorleTor.Services
{
    /// <summary>
    /// Subclasses pick the entity type and can override the code format, the error texts and the
    /// index set; the repository for TEntity must be registered in the container, since the
    /// constructor resolves it with GetRequiredService, which throws when no registration exists.
    /// </summary>
    public abstract class MongoService<TEntity> : BaseService, IBaseService<TEntity> where TEntity : BaseEntity
    {
        /// <summary>
        /// Kept after construction because update expressions and GenerateCode resolve further
        /// services from it, including the CodeGenerate repository.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly IMongoRepository<TEntity> _repository;

        protected MongoService(IServiceProvider provider) : base(provider)
        {
            _provider = provider;
            _repository = provider.GetRequiredService<IMongoRepository<TEntity>>();
        }

        #region Code prefix

        /// <summary>
        /// When false, InsertOne and InsertMany give a code-less entity a fresh Guid string; when
        /// true they run the GenerateCode retry loop instead. CreateAsync ignores this flag and
        /// always generates.
        /// </summary>
        protected virtual bool CodeStandardization => false;

        #endregion

        #region Error message

        /// <summary>
        /// These four texts default to empty strings, so CaughtException carries an empty code and
        /// message unless a subclass overrides them.
        /// </summary>
        protected virtual string EXCEPTION_UPDATE_MESSAGE => "";

        protected virtual string EXCEPTION_SORT_MESSAGE => "";

        protected virtual string EXCEPTION_SORT_CODE => "";

        protected virtual string EXCEPTION_UPDATE_CODE => "";
        #endregion

        #region Binding

        public ISortExpression<TEntity> CreateSortExpression()
        {
            return new MongoSortExpression<TEntity>();
        }

        public IUpdateExpression<TEntity> CreateUpdateExpression()
        {
            return new MongoUpdateExpression<TEntity>(_provider);
        }

        #endregion

        #region Fetching

        /// <summary>
        /// A null or empty value returns null without querying. Otherwise the value is matched as a
        /// code or, when it qualifies, as an id, taking the first match with no sort.
        /// </summary>
        public async Task<TEntity> GetByIdOrCode(string value, CancellationToken cancellation = default)
        {
            if (string.IsNullOrEmpty(value))
            {
                return default;
            }

            return await _repository.GetSingleByExpression(GetFilterExpression(value), null, 1, cancellation);
        }

        public async Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
        {
            // A null sort becomes a fresh default expression, so callers may omit it; any
            // ISortExpression that is not the Mongo implementation is rejected.
            sort ??= CreateSortExpression();

            if (sort is not MongoSortExpression<TEntity> definition)
            {
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            }

            return await _repository.GetByExpression(filter, definition.GetSortDefinition(), cancellation);
        }

        public Task<FetchResult<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
        {
            // A null text is treated as empty, then passed through the diacritics and
            // normalisation helpers and trimmed; if nothing remains, the caller's filter is used
            // unchanged.
            text = text.Or(string.Empty).RemoveDiacritics(true).NormalizeString().Trim();

            if (!string.IsNullOrEmpty(text))
            {
                // Narrows the filter so an entity matches when its Code begins with the text or
                // its Text contains it anywhere.
                filter = filter.And(x =>
                    x.Code.StartsWith(text) ||
                    x.Text.Contains(text)
                );
            }

            return GetPagingByExpression(page, quantity, filter, sort, cancellation);
        }

        public async Task<FetchResult<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
        {
            sort ??= CreateSortExpression();

            if (sort is not MongoSortExpression<TEntity> sorting)
            {
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            }

            // The two repository calls run one after another. Count covers every document matching
            // the filter, not only the page, so callers can compute the page total; a quantity of
            // 0 or less falls back to 10 per page.
            return new FetchResult<TEntity>
            {
                Count = await _repository.Count(filter, cancellation),
                Models = await _repository.GetPagingByExpression(page, quantity < 1 ? 10 : quantity, filter, sorting.GetSortDefinition(), cancellation)
            };
        }

        /// <summary>
        /// Position is passed straight to the repository; the default of 1 selects the first
        /// document in sort order.
        /// </summary>
        public async Task<TEntity> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, int position = 1, CancellationToken cancellation = default)
        {
            sort ??= CreateSortExpression();

            if (sort is not MongoSortExpression<TEntity> definition)
            {
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            }

            return await _repository.GetSingleByExpression(filter, definition.GetSortDefinition(), position, cancellation);
        }

        public async Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field, CancellationToken cancellation = default)
        {
            // Wraps the field lambda in a driver field definition so the repository returns the
            // distinct values of that field among the documents matching the filter.
            return await _repository.Distinct(new ExpressionFieldDefinition<TEntity, TResponse>(field), filter, cancellation);
        }

        /// <summary>
        /// Counts documents whose Code, or Id when the value qualifies, equals the given value; the
        /// code generation loops use this to detect a code that already exists.
        /// </summary>
        public async Task<long> Count(string code, CancellationToken cancellation = default)
        {
            return await _repository.Count(GetFilterExpression(code), cancellation);
        }

        public async Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            return await _repository.Count(filter, cancellation);
        }

        #endregion

        #region Create

        public async Task InsertOne(TEntity entity, CancellationToken cancellation = default)
        {
            // PrepareInsertModel runs before the code check, so whatever it sets on the entity is
            // already in place when the code is chosen.
            PrepareInsertModel(entity);
            
            if (string.IsNullOrEmpty(entity.Code))
            {
                var code = Guid.NewGuid().ToString();

                if (CodeStandardization)
                {
                    do
                    {
                        code = await GenerateCode(entity, cancellation: cancellation);

                        // A count of one clears the code, so the loop calls GenerateCode again;
                        // each call increments the shared counter, so the next attempt yields a
                        // higher sequence number.
                        if (await Count(code, cancellation) == 1)
                        {
                            code = string.Empty;
                        }
                    } while (string.IsNullOrEmpty(code));
                }

                entity.Code = code;
            }

            await _repository.InsertOne(entity, cancellation);
        }

        public async Task InsertMany(List<TEntity> entities, CancellationToken cancellation = default)
        {
            // Codes are assigned with at most three entities handled at once, each possibly
            // hitting the counter collection; the whole list is written in one repository call
            // only after every entity has its code.
            await Parallel.ForEachAsync(entities, new ParallelOptions
            {
                MaxDegreeOfParallelism = 3
            }, async (TEntity entity, CancellationToken _) =>
            {
                PrepareInsertModel(entity);

                if (string.IsNullOrEmpty(entity.Code))
                {
                    string code = Guid.NewGuid().ToString();

                    if (CodeStandardization)
                    {
                        do
                        {
                            // The outer cancellation token is used here rather than the per-item
                            // token supplied by ForEachAsync.
                            code = await GenerateCode(entity, cancellation: cancellation);

                            if (await Count(code, cancellation) == 1)
                            {
                                code = string.Empty;
                            }
                        } while (string.IsNullOrEmpty(code));
                    }

                    entity.Code = code;
                }
            });

            await _repository.InsertMany(entities, cancellation);
        }

        public async Task<TEntity> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            // ReturnDocument.Before returns the matched document as it was before the update was
            // applied; FindOneAfterUpdate is identical apart from returning the modified state.
            return await _repository.FindOneUpdate(
                filter, 
                updating.GetUpdateDefinition(), 
                returnDocument: ReturnDocument.Before,
                cancellation
            );
        }

        public async Task<TEntity> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            return await _repository.FindOneUpdate(
                filter, 
                updating.GetUpdateDefinition(), 
                returnDocument: ReturnDocument.After,
                cancellation
            );
        }

        public async Task<TEntity> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            // Upsert variants insert a document when the filter matches none. With
            // ReturnDocument.Before, MongoDB returns null when the call inserted a new document,
            // because there was no earlier version.
            return await _repository.FindOneUpsert(
                filter, 
                updating.GetUpdateDefinition(), 
                returnDocument: ReturnDocument.Before,
                cancellation
            );
        }

        public async Task<TEntity> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            return await _repository.FindOneUpsert(
                filter, 
                updating.GetUpdateDefinition(), 
                returnDocument: ReturnDocument.After,
                cancellation
            );
        }

        #endregion

        #region Update

        public async Task ReplaceOne(TEntity value, CancellationToken cancellation = default)
        {
            // PrepareReplaceModel runs on the entity before the whole document is replaced in the
            // repository.
            PrepareReplaceModel(value);

            await _repository.ReplaceOne(value, cancellation);
        }

        public async Task<TEntity> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            return await _repository.FindOneDelete(filter, cancellation);
        }

        public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            // The mapper is invoked once per request inside the repository's batching, in groups
            // of the given size. A mapper that returns a non-Mongo update throws from inside that
            // callback.
            await _repository.BulkUpsert(requests, filter, value => {

                if (mapper.Invoke(value) is not MongoUpdateExpression<TEntity> updating)
                {
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                }

                // AutoID() is applied before building the definition, as in UpdateOne and
                // UpdateMany; BulkUpdateOne and BulkUpdateMany build the definition without it.
                return updating.AutoID().GetUpdateDefinition();

            }, size, cancellation);
        }

        public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            await _repository.BulkUpdateOne(requests, filter, value => {

                if (mapper.Invoke(value) is not MongoUpdateExpression<TEntity> updating)
                {
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                }

                return updating.GetUpdateDefinition();

            }, size, cancellation);
        }

        public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            await _repository.BulkUpdateMany(requests, filter, value => {

                if (mapper.Invoke(value) is not MongoUpdateExpression<TEntity> updating)
                {
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                }

                return updating.GetUpdateDefinition();

            }, size, cancellation);
        }

        #endregion

        #region Delete

        public async Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            // Goes through the repository's FindOneDelete and discards the returned document;
            // ForceDeleteOne further down calls the repository's DeleteOne instead.
            await _repository.FindOneDelete(filter, cancellation);
        }

        public async Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteMany(filter, cancellation);
        }

        #endregion

        #region Update

        public async Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            await _repository.UpdateOne(filter, updating.AutoID().GetUpdateDefinition(), cancellation);
        }

        public async Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            }

            await _repository.UpdateMany(filter, updating.AutoID().GetUpdateDefinition(), cancellation);
        }

        public async Task<TEntity> Published(string code, CancellationToken cancellation = default)
        {
            var filter = GetFilterExpression(code);

            // Sets Status to the literal "ACTIVE" on the first document matching the code or id
            // and returns that document after the change; Unpublished is identical with
            // "INACTIVE".
            var update = CreateUpdateExpression().Set(x => x.Status, "ACTIVE") as MongoUpdateExpression<TEntity>;

            return await _repository.FindOneUpdate(
                filter,
                update.GetUpdateDefinition(),
                returnDocument: ReturnDocument.After,
                cancellation
            );
        }

        public async Task<TEntity> Unpublished(string code, CancellationToken cancellation = default)
        {
            var filter = GetFilterExpression(code);

            var update = CreateUpdateExpression().Set(x => x.Status, "INACTIVE") as MongoUpdateExpression<TEntity>;

            return await _repository.FindOneUpdate(
                filter,
                update.GetUpdateDefinition(),
                returnDocument: ReturnDocument.After,
                cancellation
            );
        }
        #endregion

        #region CodeGenerator

        /// <summary>
        /// Creates seven descending indexes over Name, Code and CreatedDate combinations. Each name
        /// is the entity type name passed through ToRegular, plus a suffix, all lowercased, so a
        /// subclass override can add indexes or replace the set.
        /// </summary>
        public virtual async Task CreateIndexes(CancellationToken cancellation = default)
        {
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_name".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name), false, cancellation);
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_name_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name).Descending(x => x.CreatedDate), false, cancellation);

            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code), false, cancellation);
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.CreatedDate), false, cancellation);
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_name".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name), false, cancellation);
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_name_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name).Descending(x => x.CreatedDate), false, cancellation);
            await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.CreatedDate), false, cancellation);
        }

        /// <summary>
        /// Builds the counter key as Tag, a hyphen, then the prefix. The upsert sets Code and
        /// CreatedDate only when the counter document is created, refreshes LastModified on every
        /// call and increments Count by increment, so the first call for a new key with the default
        /// increment returns Count 1.
        /// </summary>
        public virtual async Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken cancellation = default)
        {
            var prefix = await PrefixCode(value);

            var code = $"{Tag()}-{prefix}";

            var filter = Builders<CodeGenerate>.Filter.Where(x => x.Code == code);

            var update = Builders<CodeGenerate>
                .Update
                .SetOnInsert(x => x.Code, code)
                .SetOnInsert(x => x.CreatedDate, DateTime.Now)
                .Set(x => x.LastModified, DateTime.Now)
                .Inc(x => x.Count, increment);

            var repository = _provider.GetRequiredService<IMongoRepository<CodeGenerate>>();

            // The document is returned after the increment, so Coding receives the sequence number
            // this call produced rather than the earlier value.
            var model = await repository.FindOneUpsert(filter, update, returnDocument: ReturnDocument.After, cancellation);

            return await Coding(prefix, model, value);
        }
        #endregion

        public virtual Expression<Func<TEntity, bool>> GetFilterExpression(string value)
        {
            // Every filter matches on Code; the Id alternative is added only when IsObjectIdEmpty
            // returns false for the value.
            Expression<Func<TEntity, bool>> option = x => x.Code.Equals(value);

            if (!value.IsObjectIdEmpty())
            {
                option = option.Or(x => x.Id == value);
            }

            return option;
        }

        public async Task<TEntity> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation)
        {
            // The upsert either updates the matching document or inserts a new one, returning the
            // resulting state. A missing code, or one equal to the string form of ObjectId.Empty,
            // is then replaced by a generated code, regardless of CodeStandardization.
            var entity = await FindOneAfterUpsert(filter, update, cancellation);
            
            if (string.IsNullOrEmpty(entity.Code) || ObjectId.Empty.ToString().Equals(entity.Code))
            {
                string code;

                do
                {
                    code = await GenerateCode(entity, cancellation: cancellation);

                    if (await Count(code, cancellation) == 1)
                    {
                        code = string.Empty;
                    }
                } while (string.IsNullOrEmpty(code));

                entity.Code = code;
            }

            // The full document is written back after the code step, so PrepareReplaceModel always
            // runs on it, even when the code was already set.
            await ReplaceOne(entity, cancellation);

            return entity;
        }

        public async Task<TEntity> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation)
        {
            // Unlike CreateAsync there is no upsert, so a filter that matches nothing returns null
            // and skips the replace.
            var entity = await FindOneAfterUpdate(filter, update, cancellation);
            
            if (entity is null)
            {
                return default;
            }

            await ReplaceOne(entity, cancellation);
            
            return entity;
        }

        /// <summary>
        /// Exposes the repository's raw driver collection to subclasses for queries the service
        /// methods do not cover.
        /// </summary>
        protected IMongoCollection<TEntity> GetCollection()
        {
            return _repository.GetCollection();
        }

        public async Task ForceDeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteOne(filter, cancellation);
        }

        public async Task ForceDeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteMany(filter, cancellation);
        }

        protected virtual Task<string> PrefixCode(TEntity value)
        {
            // Default prefix is the current local year and month as six digits, so counters
            // restart under a new counter key each month.
            return Task.FromResult(DateTime.Now.ToString("yyyyMM"));
        }

        protected virtual Task<string> Coding(string prefix, CodeGenerate model, TEntity value)
        {
            // Appends the counter padded to at least five digits and three random uppercase
            // letters to the prefix: a Count of 42 yields the prefix, then "00042", then the
            // letters, while 123456 keeps all six digits because D5 only sets a minimum width.
            return Task.FromResult($"{prefix}{model.Count:D5}{RandomUtils.RandomString(3, Brostech.Enums.StringGroup.LETTER).ToUpper()}");
        }

        protected virtual string Tag()
        {
            // The tag is the entity type name passed through ToRegular and uppercased; it
            // separates the counters of different entity types that share a prefix.
            return StringUtils.ToRegular(typeof(TEntity).Name).ToUpper();
        }
    }
}
